/*
 * Prepares and launches the agent process. Main first collects name=value settings from a
 * Startup.ini beside the executable, which it deletes after reading, and then from the command
 * line, so a command-line value overwrites a file value for the same key. ParseArgument files each
 * option into a Hashtable keyed by the ParameterKeys prefixes, using Unprotect to turn hex-encoded
 * DPAPI blobs into plain passwords. Main copies the table into the ServerConfig,
 * CredentialsConfig, ApplianceConfig and DiscoveryConfig singletons and saves them. If no finished
 * registration is recorded, a one-shot timer runs SelfRegTimer_Elapsed, which retries registration
 * with the server until it succeeds and then calls startAgent; otherwise Main calls startAgent
 * directly, and it runs the AgentController until Ctrl-C.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using log4net;
using dradaria.agent;
using dradaria.agent.common;
using dradaria.agent.controller;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.localAssetScanner;
using System.Security.Cryptography;
using dradaria.agent.framework.serverproxy;
using System.Timers;

namespace agent.test
{
	/// <summary>
	/// All members are static, so the timer, the Ctrl-C guard and the logger are shared by Main,
	/// the timer callback and startAgent for the life of the process.
	/// </summary>
	public class ControllerMain
	{
		/// <summary>
		/// Every log call below first checks the matching Is...Enabled flag, so message strings are
		/// only built when that level is switched on.
		/// </summary>
		public static AgentLog Logger = new AgentLog( LogManager.GetLogger(typeof(ControllerMain)) );
		/// <summary>
		/// Created only when registration is still pending; the callback turns it off on entry and
		/// turns it back on with a new interval after each failed attempt.
		/// </summary>
		private static Timer SelfRegTimer = null;
		/// <summary>
		/// Static rather than local so that later Ctrl-C presses do not set the stop flag again
		/// once the first press has been handled.
		/// </summary>
		private static bool m_CtrCHandled = false;

		public static void test()
		{
		}

		/// <summary>
		/// Blocks the calling thread until Ctrl-C. It is called either from Main or from the
		/// registration timer callback after a successful registration, so whichever thread calls
		/// it stays inside its polling loop.
		/// </summary>
		public static void startAgent()
		{
			AgentController controller = new AgentController();
			bool stopAgentFlag = false;
			// The handler runs on a separate thread and only raises stopAgentFlag, cancelling the
			// termination; the controller is stopped by the polling loop below, not inside the handler.
			Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
			{
				Console.WriteLine(" Ctr-C signal received. Stop agent and exit.");
				if (!m_CtrCHandled)
				{
					e.Cancel = true;
					m_CtrCHandled = true;
					stopAgentFlag = true;
				}
			};
			controller.start();
			Console.WriteLine(" Controller started. *************");

			if (Logger.IsInfoEnabled)
				Logger.Info("****** Started ***********");

			// Polls once a second, so the agent stops within about a second of the flag being set.
			while (!stopAgentFlag)
			{
				System.Threading.Thread.Sleep(1000);
			}
			// Reached only after the Ctrl-C handler has set the flag, and the controller is
			// stopped on the thread that started it; then the process exits.
			controller.stop();

			if (Logger.IsInfoEnabled)
				Logger.Info("*********** Agent Stopped.");
			Environment.Exit(0);
		}

		/// <summary>
		/// Each constant ends in '=' and serves two purposes: ParseArgument matches it
		/// case-insensitively as the option prefix, and it is also the key under which the value is
		/// stored in the parameter table.
		/// </summary>
		private static class ParameterKeys
		{
			public const string ActivationKeyOption = "key=";
			public const string ProxyOption = "proxy=";
			public const string ProxyUserNameOption = "proxyusername=";
			public const string ProxyPasswordOption = "proxypassword=";
			public const string EncryptedProxyPasswordOption = "encryptedproxypassword=";
			public const string UserNameOption = "username=";
			public const string PasswordOption = "password=";
			public const string EncryptedPasswordOption = "encryptedpassword=";

			public const string AMTUserNameOption = "AMT_USER=";
			public const string AMTPasswordOption = "AMT_PASSWORD=";
			public const string EncryptedAMTPasswordOption = "Encrypted_AMT_PASSWORD=";

			public const string DeployTypeOption = "DeployType=";

			public const string ServiceName = "ServiceName=";
			public const string UpdateClientServiceName = "UpdateServiceName=";
			public const string ApplianceID = "ApplianceID=";
			public const string ServerIP = "ServerIP=";
			public const string SetupExe = "SetupExe=";

			public const string CheckerLogSent = "CheckerLogSent=";

			public const string CustomerID = "CustomerID=";
			public const string DiscoveryJobs = "DiscoveryJobs=";

			public const string Registered = "Registered=";
			public const string AsigraDLL = "AsigraDLL=";
		}

		///<summary>
		///The main entry point for the process
		///Parameters:
		///key=...
		///proxy=...
		///proxyusername=...
		///proxypassword=...
		///encryptedproxypassword=...
		///username=...
		///password=...
		///encryptedpassword=...
		///DeployType=Agent or Network_Windows or Workgroup_Windows
		///ApplianceID=...
		///ServerIP=...
		///SetupExe=...
		///CheckerLogSent= (not needed)
		///CustomerID=  (not needed unless we do self registration of local install)
		///</summary>
		[STAThread]
		private static void Main(string[] args)
		{

            // Log parameters for debugging
            if (Logger.IsInfoEnabled)
                Logger.Info("\r\n ***** Preparing to initialize Serice ****");
            if (Logger.IsInfoEnabled)
                Logger.Info("r\n ***** Service = " + AppDomain.CurrentDomain.FriendlyName.ToString());
            if (Logger.IsInfoEnabled)
                Logger.Info("r\n ***** Current Directory = " + AppDomain.CurrentDomain.BaseDirectory.ToString());

			// Holds at most one string value per key; when a key appears again, the later option
			// replaces the earlier one.
			Hashtable paramTable = new Hashtable();

			try
			{
				// Parse any arguments from a Startup.ini file in the same directory
				// 
				string filename = AppDomain.CurrentDomain.BaseDirectory.ToString();
				// BaseDirectory normally ends in a backslash; adding one only when it is missing
				// makes sure the file name joins onto the folder correctly.
				if (!filename.EndsWith(@"\"))
				{
					filename += @"\";
				}
				filename += "Startup.ini";
				// The file is optional. When it exists it is read once and then deleted, so its
				// settings apply to a single start and the passwords it holds do not stay on disk.
				if (File.Exists(filename))
				{
					StreamReader reader = new StreamReader(filename);
					if (reader != null)
					{
						string option;
						while ((option = reader.ReadLine()) != null)
						{
							option = option.Trim();
							// Lines without '=' are skipped, so blank lines and other free text
							// never reach ParseArgument; lines with '=' but an unknown prefix are
							// only logged as a warning there.
							int index = option.IndexOf('=');
							if (index != -1)
							{
								ParseArgument(paramTable, option);
							}
						}
					}
					reader.Close();
					// Deletion happens only after the whole file was read; an exception while
					// reading jumps to the catch below and leaves the file in place.
					File.Delete(filename);
				}
			}
			catch (Exception exc)
			{
				if (Logger.IsErrorEnabled)
					Logger.ErrorFormat("OnStart: caught error: " + exc.Message);
			}

			// Parse any arguments
			//
			if (args.Length > 0)
			{
				try
				{
					// Parsed after Startup.ini, so an argument such as proxy=... replaces a proxy=
					// value that came from the file.
					foreach (string option in args)
					{
						ParseArgument(paramTable, option.Trim());
					}
				}
				catch (Exception exc)
				{
					if (Logger.IsErrorEnabled)
						Logger.ErrorFormat("OnStart: caught error: " + exc.Message);
				}
			}

            // parse any arguments
            //
            string activation_key = (string) paramTable[ParameterKeys.ActivationKeyOption];
			// Decode is given the key only for its side effects; a failure is logged and startup
			// goes on with the remaining settings.
			if (activation_key != null)
			{
				try
				{
					KeyDecode.Decode(activation_key);
				}
				catch (Exception exc)
				{
					if (Logger.IsErrorEnabled)
						Logger.ErrorFormat("OnStart: Failed to decode activation key. Error = {0}.", exc.Message);
				}
			}


			// Each setting below is written only when its key is present, so a setting that is not
			// supplied keeps the value its config singleton already holds.
			if (paramTable[ParameterKeys.ProxyOption] != null)
			{
				ServerConfig.Instance.Proxy = (string) paramTable[ParameterKeys.ProxyOption];
			}
			if (paramTable[ParameterKeys.UserNameOption] != null)
			{
				CredentialsConfig.Instance.AgentUserName = (string) paramTable[ParameterKeys.UserNameOption];
			}
			if (paramTable[ParameterKeys.PasswordOption] != null)
			{
				CredentialsConfig.Instance.AgentPassword = (string) paramTable[ParameterKeys.PasswordOption];
			}
			if (paramTable[ParameterKeys.ProxyUserNameOption] != null)
			{
				CredentialsConfig.Instance.ProxyUserName = (string) paramTable[ParameterKeys.ProxyUserNameOption];
			}
			if (paramTable[ParameterKeys.ProxyPasswordOption] != null)
			{
				CredentialsConfig.Instance.ProxyPassword = (string) paramTable[ParameterKeys.ProxyPasswordOption];
			}
			if (paramTable[ParameterKeys.AMTUserNameOption] != null)
			{
				CredentialsConfig.Instance.AMTUserName = (string) paramTable[ParameterKeys.AMTUserNameOption];
			}
			if (paramTable[ParameterKeys.AMTPasswordOption] != null)
			{
				CredentialsConfig.Instance.AMTPassword = (string) paramTable[ParameterKeys.AMTPasswordOption];
			}
			// Runs after the plain AMT password, so when both AMT_PASSWORD= and
			// Encrypted_AMT_PASSWORD= are given, the decrypted value is the one kept.
			// ParseArgument stores the decrypted text under this key, not the encrypted text.
			if (paramTable[ParameterKeys.EncryptedAMTPasswordOption] != null)
			{
				CredentialsConfig.Instance.AMTPassword = (string) paramTable[ParameterKeys.EncryptedAMTPasswordOption];
			}
			string sApplianceId = (string) paramTable[ParameterKeys.ApplianceID];
			string sServerAddress = (string) paramTable[ParameterKeys.ServerIP];
			int applianceId;
            

			// TryParse rejects values such as "12a" or values outside the Int32 range; the stored
			// ApplianceID then stays unchanged and a fatal message is logged, but startup
			// continues.
			if (!string.IsNullOrEmpty(sApplianceId))
			{
				if (Int32.TryParse(sApplianceId, out applianceId))
				{
					ApplianceConfig.Instance.ApplianceID = applianceId;
				}
				else
				{
					if (Logger.IsFatalEnabled)
						Logger.Fatal("OnStart: invalid appliance id : " + sApplianceId);
				}
			}
			if (!string.IsNullOrEmpty(sServerAddress))
			{
				ServerConfig.Instance.ServerIP = sServerAddress;
			}

			// A missing or empty DeployType sets Agent. Any other value is trimmed and compared
			// case-insensitively, so " network_windows " selects Network_Windows, and a value that
			// matches no type is only logged and leaves DeployType unchanged.
			string deployType = (string) paramTable[ParameterKeys.DeployTypeOption];
			if (!string.IsNullOrEmpty(deployType))
			{
				deployType = deployType.Trim();
				if (string.Compare(deployType, "Local_Windows", true) == 0)
				{
					ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Local_Windows;
				}
				else
				{
					if (string.Compare(deployType, "Network_Windows", true) == 0)
					{
						ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Network_Windows;
					}
					else
					{
						if (string.Compare(deployType, "Workgroup_windows", true) == 0)
						{
							ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Workgroup_Windows;
						}
						else
						{
							if (string.Compare(deployType, "Agent", true) == 0)
							{
								ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Agent;
							}
							else
							{
								if (Logger.IsErrorEnabled)
									Logger.ErrorFormat("OnStart: invalid deployment type: {0}. Default to \"Agent\".", deployType);
							}
						}
					}
				}
			}
			else
			{
				ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Agent;
			}

			string pExe = (string) paramTable[ParameterKeys.SetupExe];
			if (!string.IsNullOrEmpty(pExe))
				ApplianceConfig.Instance.SetupFileToDelete = (string) paramTable[ParameterKeys.SetupExe];

			// Only the key's presence matters: CheckerLogSent= with any value, even an empty one,
			// resets the flag to false.
			if (paramTable.ContainsKey(ParameterKeys.CheckerLogSent))
			{
				ApplianceConfig.Instance.CheckerLogSent = false;
			}

			if (paramTable.ContainsKey(ParameterKeys.DiscoveryJobs))
			{
				if (!string.IsNullOrEmpty((string) paramTable[ParameterKeys.DiscoveryJobs]))
				{
					ApplianceConfig.Instance.DiscoveryJobs = (string) paramTable[ParameterKeys.DiscoveryJobs];
				}
				else
				{
					ApplianceConfig.Instance.DiscoveryJobs = string.Empty;
				}
			}

			if( paramTable.ContainsKey( ParameterKeys.Registered ) )
			{
				// Only the exact text "1" marks registration as complete; "0", "yes" or an empty
				// value all set it to false, and leaving the key out keeps the saved state.
				if( 0 == string.Compare( (string) paramTable[ ParameterKeys.Registered ], "1" ) )
				{
					ApplianceConfig.Instance.CompletedRegistration = true;
				}
				else
				{
					ApplianceConfig.Instance.CompletedRegistration = false;
				}
			}

            int customerID;

            // Same rule as the appliance ID: an empty value is ignored, and a value that does not
            // parse is logged and leaves CustomerID unchanged.
            if (!string.IsNullOrEmpty((string)paramTable[ParameterKeys.CustomerID]))
            {
                if (Int32.TryParse((string)paramTable[ParameterKeys.CustomerID], out customerID))
                {
                    ApplianceConfig.Instance.CustomerID = customerID;
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("OnStart: failed to parse customer ID: {0}", (string)paramTable[ParameterKeys.CustomerID]);
                    }
                }
            }

            // Takes the first character of the install folder as the drive letter, so a base
            // directory of C:\Program Files\Agent\ gives C:\Temp.
            string sPath = AppDomain.CurrentDomain.BaseDirectory.ToString()[0] + ":\\Temp";
            if (!Directory.Exists(sPath))
            {
                try
                {
                    Directory.CreateDirectory(sPath);
                    // TempLocation is only assigned when this run creates the folder; if C:\Temp
                    // already existed, the previously stored TempLocation is kept.
                    ApplianceConfig.Instance.TempLocation = sPath;
                }
                catch (Exception exc)
                {
                    if( Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("OnStart: Failed to create the temp directory: {0}. Error = {1}.", sPath, exc.Message);
                    }
                }
            }

            if( paramTable.ContainsKey( ParameterKeys.AsigraDLL ))
            {
                string asigraPath = (string) paramTable[ ParameterKeys.AsigraDLL ];
                // An empty AsigraDLL= clears the setting by storing null. DiscoveryConfig is saved
                // right away here because it is not among the saves further down.
                if( string.IsNullOrEmpty( asigraPath ) )
                {
                    asigraPath = null;
                }
                DiscoveryConfig.Instance.AsigraDLL = asigraPath;
                DiscoveryConfig.Instance.Save();
            }

            try
			{
				// All earlier assignments only changed the in-memory singletons; these saves
				// persist them. An exception in any save skips the later saves and the
				// architecture check, and is logged below.
				ServerConfig.Instance.Save();
				ApplianceConfig.Instance.Save();
				CredentialsConfig.Instance.Save();

				WMIHelper.OSArchitecture osArch = WMIHelper.GetOSArchitecture();
				if (osArch == WMIHelper.OSArchitecture.SixtyFourBit)
				{
					// Add condition for logging 
					if (Logger.IsDebugEnabled)
						Logger.Debug(@" OnStart: 64 bit Windows OS is detected.");
					// Is64Bit is only ever set to true here, so ApplianceConfig is saved a second
					// time to persist it; a 32-bit or undetected result leaves the stored flag as
					// it was.
					ApplianceConfig.Instance.Is64Bit = true;
					ApplianceConfig.Instance.Save();
				}
				else if (osArch == WMIHelper.OSArchitecture.ThirtyTwoBit)
				{
                    // Add condition for logging 
                    if ( Logger.IsDebugEnabled )
						Logger.Debug(@" OnStart: 32 bit Windows OS is detected.");
								
		        }
				else
				{
                    // Add condition for logging
                    if ( Logger.IsErrorEnabled )
						Logger.Error(@" OnStart: Unable to detect windows os type.");
				}
			}
			catch (Exception exc)
			{
				if (Logger.IsErrorEnabled)
					Logger.ErrorFormat("OnStart: Exception caught when update config. Error ={0}.", exc.Message);
			}

			try
			{
				// A CompletedRegistration value of true, whether passed as Registered=1 or stored
				// by an earlier run, skips registration and starts the agent at once on the main
				// thread.
				if (!ApplianceConfig.Instance.CompletedRegistration)
				{
					SelfRegTimer = new Timer();
					SelfRegTimer.Interval = 500;
					// A one-shot timer: it fires once after 500 ms, and the callback decides
					// whether and when to fire again, so two registration attempts never run at
					// once.
					SelfRegTimer.AutoReset = false;
					SelfRegTimer.Elapsed += new ElapsedEventHandler(SelfRegTimer_Elapsed);
					SelfRegTimer.Enabled = true;
					if (Logger.IsInfoEnabled)
						Logger.Info("***** Started self registration ****");
				}
				else
				{
					startAgent();
				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex);
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(ex, ex);
				}
			}
			// Keeps Main from returning. The timer callback runs on a thread-pool background
			// thread, which would not keep the process alive on its own while registration retries
			// and the agent runs.
			while (true)
			{ }
		}

		private static void SelfRegTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Turned off first so the timer stays idle while this attempt runs, which may include
			// the blocking startAgent call.
			SelfRegTimer.Enabled = false;
			bool success = false;
			// Retry delay in minutes; the server can set it through the ref argument, and the
			// failure paths below set it to 30.
			int delay = 0;

			if (Logger.IsInfoEnabled)
				Logger.Info("SelfReg: Starting");

			try
			{
				string ipAddress;
				if (LocalIP.GetLocalIP(out ipAddress))
				{
					T_ApplianceRegistration appReg = new T_ApplianceRegistration();
					appReg.SilentInstall = true; //MUST BE SET FOR SELF REGISTRATION

					appReg.ApplianceType = "Agent";
					appReg.NetworkAssetDiscovery = new T_NetworkAssetDiscovery[0];

					// An ApplianceID of -1 sends the CustomerID instead; any other ID is sent as
					// the appliance ID and the CustomerID is not set.
					if (ApplianceConfig.Instance.ApplianceID == -1)
					{
						appReg.CustomerID = ApplianceConfig.Instance.CustomerID;
					}
					else
					{
						appReg.ApplianceID = ApplianceConfig.Instance.ApplianceID;
					}

					appReg.IPAddress = ipAddress;
					appReg.LocalAsset = NALocalAssetScanner.Instance.InitialCheck();
					appReg.OSID = "winnt";
					appReg.Version = ApplianceConfig.Instance.ApplianceVersion;

					string amtUser = CredentialsConfig.Instance.AMTUserName;
					if (String.IsNullOrEmpty(amtUser))
					{
						amtUser = String.Empty;
					}
					string amtPass = CredentialsConfig.Instance.AMTPassword;
					if (String.IsNullOrEmpty(amtPass))
					{
						amtPass = String.Empty;
					}

					// Joins user and password with a tab, and null values become empty strings, so
					// missing credentials give just "\t".
					appReg.AMTCredentials = amtUser + '\t' + amtPass;

					if (!string.IsNullOrEmpty(ServerConfig.Instance.Proxy))
					{
						string proxyString = "";
						if (!string.IsNullOrEmpty(CredentialsConfig.Instance.ProxyUserName))
						{
							proxyString += CredentialsConfig.Instance.ProxyUserName;

							if (!string.IsNullOrEmpty(CredentialsConfig.Instance.ProxyPassword))
							{
								proxyString += ":" + CredentialsConfig.Instance.ProxyPassword;
							}

							proxyString += "@";
						}

						string server = ServerConfig.Instance.Proxy;
						// Replace removes every occurrence of the scheme text, not only a leading
						// one.
						server = server.Replace("https://", "");
						server = server.Replace("http://", "");
						proxyString += server;

						appReg.ProxyString = proxyString;
					}
					else
					{
						appReg.ProxyString = string.Empty;
					}

					appReg.AutoImport = true;

					int appID = 0;
					string message = null;

					// On success the server returns the assigned ID in appID; on failure it can
					// return a retry delay and an error message through the other ref arguments.
					if (ServerProxy.Instance.applianceSelfRegistration(appReg, ref appID, ref delay, ref message))
					{
						// The new ID and the finished-registration flag are saved before the agent
						// starts, so a later restart skips self registration.
						ApplianceConfig.Instance.ApplianceID = appID;
						ApplianceConfig.Instance.CompletedRegistration = true;
						ApplianceConfig.Instance.Save();
						success = true;
						if (Logger.IsInfoEnabled)
							Logger.Info("SelfReg: Registration succeeded");
						// Blocks this timer thread until Ctrl-C, so the "Successfully started"
						// message below is only logged after the agent has stopped.
						startAgent();
						if (Logger.IsInfoEnabled)
							Logger.Info("***** Successfully started Agent/Probe Service ****");

					}
					else
					{
						if (Logger.IsErrorEnabled)
							Logger.Error("SelfReg: Failed to register appliance: " + message);
					}
				}
				else
				{
					if (Logger.IsErrorEnabled)
						Logger.Error("SelfReg: Failed to get local IP address");
					// Failing to find a local IP address means no request is sent, and the next
					// attempt is scheduled 30 minutes later.
					delay = 30;
				}
			}
			catch (Exception ex)
			{
				if (Logger.IsErrorEnabled)
					Logger.Error("SelfReg: Exception: " + ex.Message);
				delay = 30;
			}

			if (!success)
			{
				if (Logger.IsInfoEnabled)
					Logger.InfoFormat("SelfReg: Registration failed, retrying in {0} minutes", delay.ToString());
				// Converts minutes to milliseconds, so a delay of 30 gives 1,800,000 ms, and
				// enabling the timer again arms a single new attempt.
				SelfRegTimer.Interval = delay * 60000;
				SelfRegTimer.Enabled = true;
			}

			if (Logger.IsInfoEnabled)
				Logger.Info("SelfReg: Ending");
		}

		/// <summary>
		/// Options are matched by case-insensitive prefix in a fixed order, and the first match
		/// wins; the value is whatever follows the prefix. For example, "deploytype=Agent" matches
		/// "DeployType=", and Substring(11) gives "Agent".
		/// </summary>
		private static void ParseArgument(Hashtable paramTable, string option)
		{
			// Prefix matching passes a null culture, which uses the current culture with case
			// ignored.
			if (option.StartsWith(ParameterKeys.ActivationKeyOption, true, null))
			{
				paramTable[ParameterKeys.ActivationKeyOption] = option.Substring(ParameterKeys.ActivationKeyOption.Length);
				if (Logger.IsDebugEnabled)
					Logger.Debug("OnStart: Activation Key received.");
			}
			else if (option.StartsWith(ParameterKeys.DeployTypeOption, true, null))
			{
				paramTable[ParameterKeys.DeployTypeOption] = option.Substring(ParameterKeys.DeployTypeOption.Length);
				if (Logger.IsDebugEnabled)
					Logger.DebugFormat("OnStart: DeployType: {0}.", 
						option.Substring(ParameterKeys.DeployTypeOption.Length));
			}
			else if (option.StartsWith(ParameterKeys.ProxyOption, true, null))
			{
				paramTable[ParameterKeys.ProxyOption] = option.Substring(ParameterKeys.ProxyOption.Length);
				if (Logger.IsDebugEnabled)
					Logger.DebugFormat("OnStart: Proxy: {0}.", 
						option.Substring(ParameterKeys.ProxyOption.Length));
			}
			else if (option.StartsWith(ParameterKeys.ProxyUserNameOption, true, null))
			{
				paramTable[ParameterKeys.ProxyUserNameOption] = option.Substring(ParameterKeys.ProxyUserNameOption.Length);
				if (Logger.IsDebugEnabled)
					Logger.DebugFormat("OnStart: ProxyUserName: {0}.", 
						option.Substring(ParameterKeys.ProxyUserNameOption.Length));
			}
			else if (option.StartsWith(ParameterKeys.ProxyPasswordOption, true, null))
			{
				// Passwords are stored without a debug log, unlike user names and other settings,
				// so their values never reach the log.
				paramTable[ParameterKeys.ProxyPasswordOption] = option.Substring(ParameterKeys.ProxyPasswordOption.Length);
			}
			else if (option.StartsWith(ParameterKeys.EncryptedProxyPasswordOption, true, null))
			{
				string encryptedString = option.Substring(ParameterKeys.EncryptedProxyPasswordOption.Length);
				string decryptedString;
				// The decrypted proxy password is stored under the plain proxy password key, so
				// whichever of proxypassword= or encryptedproxypassword= comes later in the input
				// wins. A failed decryption leaves any earlier value untouched.
				if (Unprotect(encryptedString, "<PROXY_PASSWORD_ENTROPY>", out decryptedString))
				{
					paramTable[ParameterKeys.ProxyPasswordOption] = decryptedString;
				}
				else
				{
					if (Logger.IsErrorEnabled)
						Logger.Error("OnStart: Failed to decrypt EncryptedProxyPasswordOption");
				}
			}
			else if (option.StartsWith(ParameterKeys.UserNameOption, true, null))
			{
				paramTable[ParameterKeys.UserNameOption] = option.Substring(ParameterKeys.UserNameOption.Length);
				if (Logger.IsDebugEnabled)
					Logger.DebugFormat("OnStart: UserName: {0}.", 
						option.Substring(ParameterKeys.UserNameOption.Length));
			}
			else if (option.StartsWith(ParameterKeys.PasswordOption, true, null))
			{
				paramTable[ParameterKeys.PasswordOption] = option.Substring(ParameterKeys.PasswordOption.Length);
			}
			else if (option.StartsWith(ParameterKeys.EncryptedPasswordOption, true, null))
			{
				string encryptedString = option.Substring(ParameterKeys.EncryptedPasswordOption.Length);
				string decryptedString;
				if (Unprotect(encryptedString, "<PASSWORD_ENTROPY>", out decryptedString))
				{
					paramTable[ParameterKeys.PasswordOption] = decryptedString;
				}
				else
				{
					if (Logger.IsErrorEnabled)
						Logger.Error("OnStart: Failed to decrypt EncryptedPasswordOption");
				}
			}
			else if (option.StartsWith(ParameterKeys.AMTUserNameOption, true, null))
			{
				paramTable[ParameterKeys.AMTUserNameOption] = option.Substring(ParameterKeys.AMTUserNameOption.Length);
				if (Logger.IsDebugEnabled)
					Logger.DebugFormat("OnStart: AMTUserName: {0}.", 
						option.Substring(ParameterKeys.AMTUserNameOption.Length));
			}
			else if (option.StartsWith(ParameterKeys.AMTPasswordOption, true, null))
			{
				paramTable[ParameterKeys.AMTPasswordOption] = option.Substring(ParameterKeys.AMTPasswordOption.Length);
			}
			else if (option.StartsWith(ParameterKeys.EncryptedAMTPasswordOption, true, null))
			{
				string encryptedString = option.Substring(ParameterKeys.EncryptedAMTPasswordOption.Length);
				string decryptedString;
				if (Unprotect(encryptedString, "<AMT_PASSWORD_ENTROPY>", out decryptedString))
				{
					// Unlike the other encrypted options, the AMT password keeps its own key; Main
					// applies it after the plain AMT password, so it wins whatever the input
					// order.
					paramTable[ParameterKeys.EncryptedAMTPasswordOption] = decryptedString;
				}
				else
				{
					if (Logger.IsErrorEnabled)
						Logger.Error("OnStart: Failed to decrypt EncryptedAMTPasswordOption");
				}
			}
			else if (option.StartsWith(ParameterKeys.ServiceName, true, null))
			{
				paramTable[ParameterKeys.ServiceName] = option.Substring(ParameterKeys.ServiceName.Length);
			}
			else if (option.StartsWith(ParameterKeys.UpdateClientServiceName, true, null))
			{
				paramTable[ParameterKeys.UpdateClientServiceName] = option.Substring(ParameterKeys.UpdateClientServiceName.Length);
			}
			else if (option.StartsWith(ParameterKeys.ApplianceID, true, null))
			{
				paramTable[ParameterKeys.ApplianceID] = option.Substring(ParameterKeys.ApplianceID.Length);
			}
			else if (option.StartsWith(ParameterKeys.ServerIP, true, null))
			{
				paramTable[ParameterKeys.ServerIP] = option.Substring(ParameterKeys.ServerIP.Length);
			}
			else if (option.StartsWith(ParameterKeys.SetupExe, true, null))
			{
				paramTable[ParameterKeys.SetupExe] = option.Substring(ParameterKeys.SetupExe.Length);
			}
			else if (option.StartsWith(ParameterKeys.CheckerLogSent, true, null))
			{
				paramTable[ParameterKeys.CheckerLogSent] = option.Substring(ParameterKeys.CheckerLogSent.Length);
			}
			else if (option.StartsWith(ParameterKeys.DiscoveryJobs, true, null))
			{
				paramTable[ParameterKeys.DiscoveryJobs] = option.Substring(ParameterKeys.DiscoveryJobs.Length);
			}
			else if (option.StartsWith(ParameterKeys.CustomerID, true, null))
			{
				paramTable[ParameterKeys.CustomerID] = option.Substring(ParameterKeys.CustomerID.Length);
			}
			else if( option.StartsWith( ParameterKeys.Registered, true, null ))
			{
				paramTable[ ParameterKeys.Registered ] = option.Substring( ParameterKeys.Registered.Length );
			}
			else if( option.StartsWith( ParameterKeys.AsigraDLL, true, null ))
			{
				paramTable[ ParameterKeys.AsigraDLL ] = option.Substring( ParameterKeys.AsigraDLL.Length );
			}
			else
			{
				// Unknown options are logged in full, value included, and then ignored.
				if (Logger.IsWarnEnabled)
					Logger.WarnFormat("OnStart: Invalid parameter received: {0}.", option);
			}
		}

		/// <summary>
		/// Expects the data as hex text, two characters per byte, and decrypts it with Windows
		/// DPAPI at machine scope using the entropy as extra input. It returns false, with a null
		/// result, when the length is odd, a pair is not valid hex, or decryption fails.
		/// </summary>
		private static bool Unprotect(string data, string entropy, out string unprotectedString)
		{
			/* convert the encrypted string to bytes */
			if ((data.Length % 2) == 0)
			{
				// An even length is required, so "0AFF" yields the two bytes 0x0A and 0xFF, while
				// a five-character string is rejected before any parsing.
				byte[] encryptedBytes = new byte[data.Length / 2];
				for (int i = 0; i < data.Length; i += 2)
				{
					try
					{
						// Parses each pair as base 16 and narrows it to a byte; a bad pair stops
						// the conversion at once.
						encryptedBytes[i / 2] = Convert.ToByte(Convert.ToUInt32(data.Substring(i, 2), 16));
					}
					catch (Exception exc)
					{
						if (Logger.IsErrorEnabled)
							Logger.Error("Unprotect: Error parsing hex data: " + exc.Message);
						unprotectedString = null;
						return false;
					}
				}

				// The entropy must match, byte for byte, the entropy used when the data was
				// protected, or Unprotect throws and the catch below returns false.
				byte[] entropyBytes = System.Text.Encoding.ASCII.GetBytes(entropy);
				byte[] decryptedBytes;
				try
				{
					// LocalMachine scope means the blob only decrypts on the machine where it was
					// protected, but any account on that machine can decrypt it.
					decryptedBytes = ProtectedData.Unprotect(encryptedBytes, entropyBytes, DataProtectionScope.LocalMachine);
					// The decrypted bytes are read as text in the system's default ANSI code page,
					// so the data must have been protected in that same encoding.
					unprotectedString = System.Text.Encoding.Default.GetString(decryptedBytes);
				}
				catch (Exception exc)
				{
					if (Logger.IsErrorEnabled)
						Logger.Error("Unprotect: Error decrypting: " + exc.Message);
					unprotectedString = null;
					return false;
				}
			}
			else
			{
				if (Logger.IsErrorEnabled)
					Logger.Error("Unprotect: Wrong data length");
				unprotectedString = null;
				return false;
			}
			return true;
		}
	}
}
