/*
 * Manual check of the GenericTcp scan module. Start runs six calls, and each one builds a request
 * from a Hashtable of scan parameters, loads the module by class name from TCPModule.dll through
 * InstanceFactory, executes the request and logs the response dump. The cases vary the optional
 * inputs by passing nulls, use a different port to provoke a timeout, and end with a request that
 * has no port entry.
 */
namespace dradaria.agent.test
{
	using System;
	using System.Collections;
	using log4net;
	using framework;
	using framework.util;
	using factory;

	/// <summary>
	/// Summary description for genericTcpTest.
	/// </summary>
	internal class GenericTcpTest
	{
		public static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(dradaria.agent.test.GenericTcpTest)));
		public void start()
		{
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("1. Simulating a sucessful scan with all parameters");
			}
			// The arguments after the timeout are prefix, validating string and command string, in
			// that order.
			simulateCall("192.168.40.242","22","2","MySSH_","SSH","SSH");

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("2.a Simulating a sucessful scan with optional parameters, no cmd string");
			}
			// Hashtable.Add accepts null values, so an optional parameter is sent as a key that is
			// present with a null value rather than as an absent key.
			simulateCall("192.168.40.242", "22","2","MySSH_",null,null);
	
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("2.b Simulating a sucessful scan with optional parameters, no resposne string");
			}
			simulateCall("192.168.40.242", "22","2","MySSH_",null,"SSH");

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("2.c Simulating a sucessful scan with optional parameters, no prefix");
			}
			simulateCall("192.168.40.242","22","2",null,null,"SSH");

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("3. Simulating a timeout by specifying a wrong port");
			}
			simulateCall("192.168.40.242","12","2","MySSH_","SSH","SSH");

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("3. Simulating a msiconfigred by NOT specifying mandatory INPUT param: Target URI");
			}
			simulateCall_MissingParam("192.168.40.242","22","2","MySSH_","SSH","SSH");
		}
		/// <summary>
		/// Each call builds a fresh request with the same fixed task id, so the results can only be
		/// told apart by their order in the log.
		/// </summary>
		private void simulateCall(string targetUri, string port, string timeout, string prefix, String validating_string, String cmdString)
		{
			Hashtable h = new Hashtable();

			h.Add(Keys.TASK_ID, "123123");
			h.Add(Keys.TARGET_URI, targetUri);
			h.Add(Keys.PORT, port);
			h.Add(Keys.TIMEOUT_VAL, timeout);
			h.Add(Keys.GenericTCP_Prefix, prefix);
			h.Add(Keys.VALIDATING_STRING, validating_string);
			h.Add(Keys.SEND_CMD_STRING, cmdString);

			DTORequest request = new DTORequest(h);
			NBaseModule tcpScan = InstanceFactory.GetInstanceOfClass("TCPModule.dll","dradaria.agent.module.tcp.GenericTcp");
			DTOResponse response = tcpScan.Execute(request);
			if (Logger.IsInfoEnabled)
			{
				Logger.Info(response.dumpToString());
			}			
		}


		/// <summary>
		/// Identical to simulateCall except that no Keys.PORT entry is added to the table.
		/// </summary>
		private void simulateCall_MissingParam(string targetUri, string port, string timeout, string prefix, String validating_string, String cmdString)
		{
			Hashtable h = new Hashtable();

			h.Add(Keys.TASK_ID, "123123");
			h.Add(Keys.TARGET_URI, targetUri);
			h.Add(Keys.TIMEOUT_VAL, timeout);
			h.Add(Keys.GenericTCP_Prefix, prefix);
			h.Add(Keys.VALIDATING_STRING, validating_string);
			h.Add(Keys.SEND_CMD_STRING, cmdString);

			DTORequest request = new DTORequest(h);
			NBaseModule tcpScan = InstanceFactory.GetInstanceOfClass("TCPModule.dll","dradaria.agent.module.tcp.GenericTcp");
			DTOResponse response = tcpScan.Execute(request);
			if (Logger.IsInfoEnabled)
			{
				Logger.Info(response.dumpToString());
			}			

		}
	}
}
