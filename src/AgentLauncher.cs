/*
 * Chooses between a one-off console log upload and running as a Windows service, based on the
 * first command-line argument.
 */
using System;
using System.ServiceProcess;

namespace dradaria.agent
{
	internal static class AgentLauncher
	{
		static void Main(string[] args)
		{
			// Only the first argument is checked, without regard to case; any other argument, or
			// none, starts the service.
			if (args.Length > 0 && args[0].Equals("/UploadLogs", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					Console.WriteLine("/UploadLogs - this will update all appliance logs to an FTP server.");
					framework.util.LogFileUploader autoUploader = new framework.util.LogFileUploader();
					autoUploader.UploadLogs();
				}
				catch (Exception e)
				{
					Console.WriteLine("Exception caught: " + e);
				}
			}
			else
			{
				ServiceBase[] ServicesToRun = new ServiceBase[] { new AgentService() };
				ServiceBase.Run(ServicesToRun);
			}
		}
	}
}
