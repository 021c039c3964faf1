/*
 * Drives two System.Timers timers over a shared ArrayList. The worker timer fires every 10 ms and
 * logs each entry, sleeping 100 ms per entry while it holds the list's lock. The request timer
 * fires every 100 ms and appends "6" under the same lock. Each callback disables its own timer
 * while it runs and re-enables it afterwards. Main only runs testHttps, which makes an HTTPS
 * request and prints the server certificate's expiry date.
 */
using System;
using System.Collections;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using dradaria.agent.framework;
using log4net;

namespace dradaria.agent.test
{
    public class ThreadTest
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(ThreadTest)));

        private Timer serverRequestTimer;
        private Timer workSchedulerTimer;
        private ArrayList taskList = new ArrayList();

        public ThreadTest() {
        }

        public void start() {
            // The loop stops at index < 5, so the list starts as "1" to "4".
            for (int index = 1; index < 5; index++) {
                taskList.Add(index.ToString());
            }

            workSchedulerTimer = new Timer();
            workSchedulerTimer.AutoReset = true;
            workSchedulerTimer.Enabled = true;
            workSchedulerTimer.Interval = 10;
            workSchedulerTimer.Elapsed += new ElapsedEventHandler(WorkerTimerCallback);

            serverRequestTimer = new Timer();
            serverRequestTimer.AutoReset = true;
            serverRequestTimer.Enabled = true;
            serverRequestTimer.Interval = 100;
            serverRequestTimer.Elapsed += new ElapsedEventHandler(RequestTimerCallback);
        }

        public void RequestTimerCallback(object sender, ElapsedEventArgs e) {
            try {
                // System.Timers raises Elapsed on thread-pool threads, so disabling the timer
                // keeps calls to this handler from overlapping.
                serverRequestTimer.Enabled = false;
                // Locking the list keeps this append from happening while WorkerTimerCallback
                // enumerates it, which would make the foreach throw InvalidOperationException.
                lock (taskList) {
                    // Each tick adds another "6", so each worker pass takes about 100 ms longer
                    // than the last.
                    taskList.Add("6");
                    foreach (String task in taskList) {
                        if (Logger.IsDebugEnabled) { Logger.Debug("RequestTimerCallback, logging " + task); }
                    }
                    if (Logger.IsDebugEnabled) { Logger.Debug("Exiting Lock\n\r"); }
                }
                serverRequestTimer.Enabled = true;
            }
            catch (Exception ex) {
                // Any failure replaces the list with an empty one, dropping every entry, and
                // restarts the timer.
                taskList = new ArrayList();
                serverRequestTimer.Enabled = true;
                if (Logger.IsErrorEnabled) { Logger.Error(ex, ex); }
            }
        }

        public void WorkerTimerCallback(object sender, ElapsedEventArgs e) {
            try {
                workSchedulerTimer.Enabled = false;
                if (Logger.IsDebugEnabled) { Logger.Debug("Worker Timer fired\r\n"); }
                lock (taskList) {
                    try {
                        foreach (String task in taskList) {
                            try {
                                if (Logger.IsDebugEnabled) { Logger.Debug("WorkerTimerCallback, logging " + task); }
                                // The lock is held for the whole pass. For example, with 5 entries
                                // it is held for about 500 ms, and the request callback waits that
                                // long.
                                System.Threading.Thread.Sleep(100);
                            }
                            catch (Exception ex) {
                                if (Logger.IsErrorEnabled) { Logger.Error(ex.Message); }
                            }
                        }
                        // The timer is re-enabled only after a full pass, so passes never overlap.
                        workSchedulerTimer.Enabled = true;
                    }
                    catch (Exception ex) {
                        if (Logger.IsErrorEnabled) { Logger.Error(ex, ex); }
                        workSchedulerTimer.Enabled = true;
                    }
                }
            }
            catch (Exception ex) {
                // Restarts the timer when the failure happens outside the inner try blocks.
                workSchedulerTimer.Enabled = true;
                if (Logger.IsErrorEnabled) { Logger.Error(ex, ex); }
            }
        }

        public static void testHttps() {
            Uri uri = new Uri("https://easyweb.tdcanadatrust.com/");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://easyweb.tdcanadatrust.com/");
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // The service point is looked up after GetResponse, so its certificate comes from the
            // completed connection. It may be null, which the next check guards against.
            ServicePoint servicePoint = ServicePointManager.FindServicePoint(uri);
            X509Certificate certificate = servicePoint.Certificate;
            if (certificate != null) {
                Console.WriteLine(certificate.GetExpirationDateString());
            }
        }

        /// <summary>
        /// Exceptions from testHttps are printed to the console and also logged.
        /// </summary>
        private static void Main() {
            try {
                testHttps();
            }
            catch (Exception e) {
                Console.WriteLine(e);
                if (Logger.IsErrorEnabled) { Logger.Error(e, e); }
            }
        }
    }
}
