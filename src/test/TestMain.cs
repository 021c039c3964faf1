/*
 * Console harness that mimics service start-up and then runs ad hoc module tests. Main turns
 * key=value arguments into a Hashtable keyed by each prefix and pushes those values into the
 * ApplianceConfig, ServerConfig and CredentialsConfig singletons. It then makes a Temp folder on
 * the program's drive, saves the three configurations and finally runs a test object. The other
 * static methods are separate probes for module loading, key ordering, disk space and time
 * arithmetic, and all of them share one static logger.
 */
using System;
using System.ServiceProcess;
using System.IO;

using log4net;
using System.Collections;

using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.Configuration;
using dradaria.agent.factory;
using dradaria.agent.framework.util;

namespace dradaria.agent.test
{
	internal class TestMain 
	{
		 /// <summary>
		 /// Shared by every static method here; each call is guarded by the matching Is...Enabled
		 /// check, so a message is only built when that level is on.
		 /// </summary>
		 public static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(TestMain)));



		 public static void TestLocalIP()
		 {
			LocalIPTest localIPTest = new LocalIPTest();
			localIPTest.start();
		 }

		

		 /// <summary>
		 /// Loads a module class from a DLL by name, executes it with an empty request and logs the
		 /// error text and task id of the first data row. A null response or any exception becomes
		 /// a one-entry T_Data array holding the message, kept local to this method.
		 /// </summary>
		 public static void TestSingleton()
		 {
			if (Logger.IsInfoEnabled) Logger.Info("Testing Get TCP instance");
		
			T_Data[] td = null;
			T_Data irt = new T_Data();

			try
			{
				//execute via modules
				NBaseModule m = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.Dns");
				if (m != null)
				{
					DTORequest dr = new DTORequest();
					DTOResponse drs = m.Execute(dr);		
					if (drs != null)
					{	
						td = drs.GetData();

						if (td != null)
						{
							// An empty data array throws here, and the exception lands in the
							// catch below.
							T_Data t = td[0];
							if (t != null)
							{
									if (Logger.IsErrorEnabled) Logger.Error("ERROR STRING IS: " + t.ErrorMessage);
									if (Logger.IsErrorEnabled) Logger.Error("TASK IS: " + t.TaskID);
							}
						}

						if (Logger.IsInfoEnabled) Logger.Info("Repeat, this time there should be no dll load or no DNS instance created");

						if (Logger.IsInfoEnabled) Logger.Info("-------------------------------");
					}
					else
					{
						irt.ErrorMessage ="Invalid response returned for task id= ";
						T_Data[] t1  = {irt};
						td = t1;
					}
				}

				
			}
			catch (Exception e)
			{
				irt.ErrorMessage = e.Message;
				T_Data[] t1  = {irt};
				td = t1;
				
				if (Logger.IsErrorEnabled) Logger.Error(e);
			}
		 }


		 public static void test12()
		 {
			// SortedList orders keys by string comparison, so Group.0.VarName.0 is logged first
			// and Group.2.VarName.3 last whatever the insert order; a key such as Group.10 would
			// sort before Group.2.
			SortedList l = new SortedList();
			l.Add("Group.2.VarName.3", "Group.2.VarName.3");
			l.Add("Group.2.VarName.2", "Group.2.VarName.2");
			l.Add("Group.2.VarName.1", "Group.2.VarName.1");
			l.Add("Group.2.VarName.0", "Group.2.VarName.0");
			l.Add("Group.0.VarName.3", "Group.0.VarName.3");
			l.Add("Group.0.VarName.2", "Group.0.VarName.2");
			l.Add("Group.0.VarName.1", "Group.0.VarName.1");
			l.Add("Group.0.VarName.0", "Group.0.VarName.0");
			
			foreach (string k in l.Keys)
			{
				if (Logger.IsDebugEnabled) Logger.Debug(k);
			}

		 }

		private static void Main(string[] args)
		{

			if (Logger.IsInfoEnabled) Logger.Info("\r\n ***** Preparing to initialize Service ****");
			if (Logger.IsInfoEnabled) Logger.Info("\r\n ***** Service = " + AppDomain.CurrentDomain.FriendlyName.ToString());
			if (Logger.IsInfoEnabled) Logger.Info("\r\n ***** Current Directory = " + AppDomain.CurrentDomain.BaseDirectory.ToString());


			Hashtable ht = new Hashtable();
			if (args.Length != 0)
			{
				foreach (string a in args)
				{
					// Each argument is trimmed and matched by prefix without regard to case. The
					// stored key is always the prefix as spelled in code, and a repeated prefix
					// overwrites the earlier value.
					string s = a.Trim();
					if (s.StartsWith("key=", StringComparison.OrdinalIgnoreCase))
					{
						ht["key="] = s.Substring(4);
						if (Logger.IsDebugEnabled) Logger.Debug("OnStart: Activation Key received.");
					}
					else if (s.StartsWith( "DeployType=", StringComparison.OrdinalIgnoreCase))
					{
						// Each Substring length equals its prefix length, so DeployType=Agent
						// gives Substring(11) = Agent.
						ht["DeployType="] = s.Substring(11);
						if (Logger.IsDebugEnabled) Logger.DebugFormat("OnStart: DeployType: {0}.", s.Substring(11));
					}
					else if (s.StartsWith("proxy=", StringComparison.OrdinalIgnoreCase))
					{
						ht["proxy="] = s.Substring(6);
						if (Logger.IsDebugEnabled) Logger.DebugFormat("OnStart: Proxy: {0}.", s.Substring(6));
					}
					else if (s.StartsWith("proxyusername=", StringComparison.OrdinalIgnoreCase))
					{
						ht["proxyusername="] = s.Substring(14);
						if (Logger.IsDebugEnabled) Logger.DebugFormat("OnStart: ProxyUserName: {0}.", s.Substring(14));
					}
					else if (s.StartsWith("proxypassword=", StringComparison.OrdinalIgnoreCase))
					{
						// Password values are stored without a log line, unlike the other
						// settings.
						ht["proxypassword="] = s.Substring(14);
					}
					else if (s.StartsWith("username=", StringComparison.OrdinalIgnoreCase))
					{
						ht["username="] = s.Substring(9);
						if (Logger.IsDebugEnabled) Logger.DebugFormat("OnStart: UserName: {0}.", s.Substring(9));
					}
					else if (s.StartsWith("password=", StringComparison.OrdinalIgnoreCase))
					{
						ht["password="] = s.Substring(9);
					}
					else if (s.StartsWith("AMT_USER=", StringComparison.OrdinalIgnoreCase))
					{
						ht["AMT_USER="] = s.Substring(9);
						if (Logger.IsDebugEnabled) Logger.DebugFormat("OnStart: AMTUserName: {0}.", s.Substring(9));
					}
					else if (s.StartsWith("AMT_PASSWORD=", StringComparison.OrdinalIgnoreCase))
					{
						ht["AMT_PASSWORD="] = s.Substring(13);
					}
					else
					{
						if (Logger.IsWarnEnabled) Logger.WarnFormat("OnStart: Invalid parameter received: {0}.", s);
					}
				}
			}

			{
				// The key is decoded only when a key= argument was given.
				string activationKey = (string) ht["key="];
				if (null != activationKey)
				{
					try
					{
						// A decode failure is only logged, and start-up continues with the
						// remaining settings.
						KeyDecode.Decode(activationKey);
					}
					catch (Exception ex)
					{
						if (Logger.IsErrorEnabled) Logger.ErrorFormat("OnStart: Failed to decode activation key. Error = {0}.", ex.Message);
					}
				}

				// The Hashtable indexer returns null for an absent key, so any setting not passed
				// sets its config property to null.
				ServerConfig.Instance.Proxy = (string) ht[ "proxy="];
				CredentialsConfig.Instance.AgentUserName = (string) ht[ "username="];
				CredentialsConfig.Instance.AgentPassword = (string) ht[ "password="];
				CredentialsConfig.Instance.ProxyUserName = (string) ht[ "proxyusername="];
				CredentialsConfig.Instance.ProxyPassword = (string) ht[ "proxypassword="];
				CredentialsConfig.Instance.AMTUserName = (string) ht[ "AMT_USER="];
				CredentialsConfig.Instance.AMTPassword = (string) ht[ "AMT_PASSWORD="];
				string deployType = (string) ht[ "DeployType="];
				if (!string.IsNullOrEmpty( deployType))
				{
					deployType = deployType.Trim();
					// Matching ignores case after trimming; an unrecognised value is only logged,
					// and DeployType keeps whatever value it already had.
					if (0 == string.Compare(deployType, "Local_Windows", true))
					{
						ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Local_Windows;
					}
					else if (0 == string.Compare(deployType, "Network_Windows", true))
					{
						ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Network_Windows;
					}
					else if (0 == string.Compare(deployType, "Workgroup_windows", true))
					{
						ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Workgroup_Windows;
					}
					else if (0 == string.Compare(deployType, "Agent", true))
					{
						ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Agent;
					}
					else
					{
						if( Logger.IsErrorEnabled ) Logger.ErrorFormat( "OnStart: invalid deployment type: {0}. Default to \"Agent\".", deployType);
					}
				}

				//Create temp directory that is no longer created in install
				 string tempLocation = AppDomain.CurrentDomain.BaseDirectory.ToString()[0] + @":\Temp";
				// The path uses the first character of the base directory, so a base of D:\Agent\
				// gives D:\Temp. TempLocation is only set when the folder is created in this run,
				// not when it already exists.
				if (!System.IO.Directory.Exists(tempLocation))
				{
					try
					{
						System.IO.Directory.CreateDirectory(tempLocation);
						ApplianceConfig.Instance.TempLocation = tempLocation;
					}
					catch (Exception ex)
					{
						if (Logger.IsErrorEnabled) Logger.ErrorFormat("OnStart: Failed to create the temp directory: {0}. Error = {1}.", tempLocation, ex.Message);
					}

				}
			
				try
				{
					// The three saves share one try, so an exception in an earlier save skips the
					// later ones.
					ApplianceConfig.Instance.Save();
					ServerConfig.Instance.Save();
					CredentialsConfig.Instance.Save();
				}
				catch (Exception ex)
				{
					if (Logger.IsErrorEnabled) Logger.ErrorFormat("OnStart: Exception caught when update config. Error ={0}.", ex.Message);
				}
			
				try
				{
					#region Start Veritas ODBC test
					// Runs last, after the configuration is saved; a failure is written to the
					// console and the log rather than ending the process.
					VeritasTest veritasTest = new VeritasTest();
					veritasTest.start();
					#endregion Start Veritas ODBC test
				}
				catch (Exception x)
				{
					Console.WriteLine(x.ToString());
					if (Logger.IsErrorEnabled) Logger.Error(x, x);
				}
			}
		}


		//quick test of xml serializer
		public static void TestSerializer()
		{
			// Executes the loaded class with a null request and ignores the result.
			NBaseModule m = InstanceFactory.GetInstanceOfClass("SNMPModule.dll", "dradaria.agent.module.snmp.TestDiscovery");
			m.Execute(null);
		}

		public static void DirTest()
		{
			DirectoryInfo dir = new DirectoryInfo("C:\\cvs\\SANDBOX\\AGENT-REWORK-6_0-LR\\Development\\n-central\\agent_win\\agent\\Deploy\\Debug\\cache");

			// A relative path resolves against the current directory, so root is that directory's
			// drive, for example C:\.
			string root = (new DirectoryInfo("..\\cache")).Root.Name;

			DriveInfo d = new DriveInfo( root);
			long s = d.TotalSize;
			long free = d.AvailableFreeSpace;

			if (Logger.IsDebugEnabled) Logger.Debug("Ended");
		}

		public static int calculateDataDelay()
		{
			string timestamp = "2007-04-09 11:42:18";
			DateTime results = DateTime.Parse(timestamp);
			// Gives whole seconds between the fixed timestamp, parsed with the current culture,
			// and the local clock; the cast drops the fraction, so 90.7 seconds becomes 90.
			TimeSpan ts = new TimeSpan(DateTime.Now.Ticks-results.Ticks);
			return (int) ts.TotalSeconds;
		} 

	}
}
