// Stand-in: the antivirus engine's interface, as the agent calls it. No engine runs on this machine;
// its on-demand scans in progress are the files of ..\engine\scans beside the programs, one per scan id.
using System;
using System.IO;

namespace PandaInterface
{
    public class Panda
    {
        public static void StopOnDemandScan(string scanID)
        {
            string scan = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "engine", "scans", scanID);
            if (scanID != Path.GetFileName(scanID) || !File.Exists(scan))
            {
                throw new ArgumentException("No on-demand scan " + scanID + " is in progress.");
            }
            File.Delete(scan);
        }
    }
}
