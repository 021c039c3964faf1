/*
 * Console harness for agent utilities: a local and a network-share file copy through FileIOHelper,
 * and an HTTP download into a Cache folder. Main runs WMIProcessTest, prints the message of any
 * exception, then writes a blank line.
 */
namespace dradaria.agent.test
{
	using System;
	using log4net;
	using dradaria.agent.util;
	using framework;
	using framework.util;

   
	/// <summary>
	/// Summary description for GenericTest.
	/// </summary>
	public class GenericTest
	{
		public GenericTest() { }
		public static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(GenericTest)));

		private static void FileIOTest() 
		{
			try {
				Console.WriteLine("Test local copy");
				string fileName = "agent.exe.config";
				string srcFolder = @"c:\test\IOTest\source";
				string dstFolder = @"c:\test\IOTest\destination\test";

				string dstRemoteFolder = @"\\192.168.40.158\Admin$\RemoteControlFolder";
				// FileIOHelper takes a connection as its first argument. Null is passed for local
				// paths, while the share calls below pass the open WNetConnection.
				if ( !FileIOHelper.DirectoryExists(null,dstFolder) ) {
					FileIOHelper.CreateDiretory(null,dstFolder);
				}

				FileIOHelper.Copy(null,srcFolder + "\\" + fileName, dstFolder + "\\" + fileName);


				Console.WriteLine("Test Remote Copy");
				
				WNetConnection nc = new WNetConnection("test\\testuser", "password", @"\\192.168.40.158\Admin$");
				nc.Connect();
				// Disconnect sits in finally so the share connection is closed even when the
				// directory check or the copy throws. The outer catch then prints only the
				// exception message.
				try {
					if ( !FileIOHelper.DirectoryExists(nc,dstRemoteFolder) ) {
						FileIOHelper.CreateDiretory(nc, dstRemoteFolder);
					}

					FileIOHelper.Copy(nc,srcFolder + "\\" + fileName, dstRemoteFolder + "\\" + fileName);
				}
				finally {
					nc.Disconnect();
				}
				Console.WriteLine("Test compeleted.");
			}
			catch(Exception e) {
				Console.WriteLine("Exception caught. Error = " + e.Message);
			}
		}

		private static void FileDownloadTest()
		{
            string uri = @"http://192.168.40.194/download/5.2.0.171/winnt/windowsprobe.EXE";
			// The cache folder sits under the process's current directory rather than the
			// executable's folder, so it moves with the working directory.
			string localPath = System.IO.Directory.GetCurrentDirectory() + "\\Cache";
			
			try
			{
				// Created only when missing; CreateDirectory also builds any missing parent
				// folders.
				if ( !System.IO.Directory.Exists(localPath) ) 
				{
					System.IO.Directory.CreateDirectory(localPath);
				}
				string localFile = localPath + "\\downloadDemo.exe";
				FileDownloader.Download(uri,localFile);
			}
			catch (Exception e) 
			{
				Console.WriteLine(e.Message);
			}
		}

		private static void WMIProcessTest()
		{
		}
	
		static void Main(string[] args)
		{
			try {
				WMIProcessTest();
			}
			catch(Exception e) {
				Console.WriteLine(e.Message);
			}
			Console.WriteLine();


		}

	
	
    }
}
