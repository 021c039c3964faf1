/*
 * Brings the agent's runtime up and down in a fixed order: start makes two pools of the same size,
 * binds a handler to each, and publishes all four through SharedObjects before it starts the
 * services and timers that use them. Stop halts the timers and the monitor channel before it stops
 * the services and closes the pools. Between the two, the work timer runs both handlers'
 * ProcessTasks, and the check-config timer asks CheckConfigAdapter for new settings.
 * OnConfigUpdated feeds changed appliance settings back into those two timers.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using log4net;

namespace dradaria.agent.controller
{
    /// <summary>
    /// Starts the controller layer: the two worker pools, the task handlers, the submitting thread,
    /// the management task maintenance, the http-bind link and the Agent Monitor's remoting object;
    /// then runs the due tasks every WorkScheduler ms and polls CheckConfig every CheckConfigInterval s
    /// (both as the server's appliance settings change them), and watches the worker threads.
    /// </summary>
    public class AgentController
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(AgentController)));

        private NThreadPool taskThreadPool;
        private NThreadPool remoteTaskThreadPool;
        private TaskHandler taskHandler;
        private RemoteTaskHandler remoteTaskHandler;
        private TcpChannel monitorChannel;
        private Timer workTimer;
        private Timer checkConfigTimer;
        /// <summary>
        /// These hold the periods the timers were last set to, so OnConfigUpdated can tell a
        /// changed setting from an unchanged one; workPeriod is in milliseconds and
        /// checkConfigPeriod in seconds.
        /// </summary>
        private int workPeriod;
        private int checkConfigPeriod;
        /// <summary>
        /// This is 1 while a work run is active and 0 otherwise; OnWorkTimer swaps it atomically so
        /// that timer ticks never run the handlers side by side.
        /// </summary>
        private int working;

        public void start()
        {
            if (Logger.IsInfoEnabled) Logger.Info("AgentController.start() begin");
            ApplianceConfig config = ApplianceConfig.Instance;
            StatusMachine.Instance.Status = AgentStatus.Ready;

            taskThreadPool = new NThreadPool(config.MaxThreads, "ScanTaskThreadPool");
            remoteTaskThreadPool = new NThreadPool(config.MaxThreads, "RemoteTaskThreadPool");
            taskHandler = new TaskHandler(taskThreadPool);
            remoteTaskHandler = new RemoteTaskHandler(remoteTaskThreadPool);
            // These are published before any Start call below, so the services started next find
            // the handlers and pools already set in SharedObjects.
            SharedObjects.instance.taskHandler = taskHandler;
            SharedObjects.instance.remoteTaskHandler = remoteTaskHandler;
            SharedObjects.instance.taskThreadPool = taskThreadPool;
            SharedObjects.instance.remoteTaskThreadPool = remoteTaskThreadPool;
            // This lets appliance setting changes reported through the scan task handler retime
            // the two timers.
            taskHandler.ConfigUpdated += OnConfigUpdated;

            taskHandler.Start();
            remoteTaskHandler.Start();
            DataSender.getInstance().Start();
            ManagementTaskMaintenance.Instance.Start();
            HttpBindClient.Instance.Start();

            try
            {
                // A failure here, such as the port being in use, is logged and start carries on,
                // so the agent then runs without the Agent Monitor.
                monitorChannel = new TcpChannel(config.AgentMonitorPort);
                ChannelServices.RegisterChannel(monitorChannel, false);
                // In Singleton mode one RemotingObject instance serves every monitor call.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemotingObject), "RemotingObject", WellKnownObjectMode.Singleton);
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.Error("Failed to open the Agent Monitor channel on port " + config.AgentMonitorPort, e);
            }

            workPeriod = config.WorkScheduler;
            checkConfigPeriod = config.CheckConfigInterval;
            workTimer = new Timer(OnWorkTimer, null, workPeriod, workPeriod);
            // A due time of 0 makes the first CheckConfig poll run at once; the period is seconds
            // turned into milliseconds as a long, e.g. 300 s gives 300000 ms.
            checkConfigTimer = new Timer(OnCheckConfigTimer, null, 0, checkConfigPeriod * 1000L);
            CriticalThreads.Instance.Start();
            if (Logger.IsInfoEnabled) Logger.Info("AgentController.start() end");
        }

        public void stop()
        {
            if (Logger.IsInfoEnabled) Logger.Info("AgentController.stop() begin");
            // This is set first, so an OnConfigUpdated raised during shutdown no longer retimes
            // the timers.
            StatusMachine.Instance.Status = AgentStatus.Stop;
            if (checkConfigTimer != null) checkConfigTimer.Dispose();
            // The timers are disposed before the handlers stop, so they schedule no further work
            // runs while the handlers are being stopped.
            if (workTimer != null) workTimer.Dispose();
            if (monitorChannel != null) ChannelServices.UnregisterChannel(monitorChannel);
            // A null taskHandler means start never created the handlers and pools, so only the
            // steps above apply.
            if (taskHandler != null)
            {
                taskHandler.ConfigUpdated -= OnConfigUpdated;
                // The services stop in the reverse of their start order, and the pools close last,
                // after the handlers built on them.
                HttpBindClient.Instance.Stop();
                ManagementTaskMaintenance.Instance.Stop();
                DataSender.getInstance().Stop();
                remoteTaskHandler.Stop();
                taskHandler.Stop();
                taskThreadPool.Close();
                remoteTaskThreadPool.Close();
            }
            if (Logger.IsInfoEnabled) Logger.Info("AgentController.stop() end");
        }

        /// <summary>Removes the product with Windows Installer, from the setup package it was installed with.</summary>
        public void Uninstall()
        {
            try
            {
                // The /x switch removes the package named by SetupFileToDelete and /qn runs it
                // with no user interface; the process is started and not waited for.
                Process.Start("msiexec.exe", "/qn /x \"" + ApplianceConfig.Instance.SetupFileToDelete + "\"");
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.Error("Failed to start the uninstall", e);
            }
        }

        private void OnConfigUpdated(CheckConfigAdapter.ConfigType configType)
        {
            if (configType == CheckConfigAdapter.ConfigType.Appliance && StatusMachine.Instance.Status != AgentStatus.Stop)
            {
                StatusMachine.Instance.Status = AgentStatus.ConfigUpdated;
                ApplianceConfig config = ApplianceConfig.Instance;
                if (config.WorkScheduler != workPeriod)
                {
                    workPeriod = config.WorkScheduler;
                    // Change uses the period as the due time too, so the next run comes one full
                    // new period from now.
                    workTimer.Change(workPeriod, workPeriod);
                }
                if (config.CheckConfigInterval != checkConfigPeriod)
                {
                    checkConfigPeriod = config.CheckConfigInterval;
                    // Unlike at start, the next poll waits a full new interval instead of running
                    // at once, e.g. 600 s gives 600000 ms.
                    checkConfigTimer.Change(checkConfigPeriod * 1000L, checkConfigPeriod * 1000L);
                }
            }
        }

        private void OnWorkTimer(object state)
        {
            // Exchange returns the old flag: 1 means a previous run is still going, so this tick
            // is skipped rather than queued.
            if (Interlocked.Exchange(ref working, 1) == 1) return;
            try
            {
                // Scan tasks run before remote tasks; an exception in the first skips the second
                // for that tick.
                taskHandler.ProcessTasks();
                remoteTaskHandler.ProcessTasks();
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.Error("Failed to process the tasks", e);
            }
            finally
            {
                // The flag is reset in finally so that a failed run does not block every later
                // tick.
                working = 0;
            }
        }

        private void OnCheckConfigTimer(object state)
        {
            CheckConfigAdapter.Instance.CheckConfig(null);
        }
    }
}
