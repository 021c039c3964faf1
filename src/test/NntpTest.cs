/*
 * Manual check of the Nntp scan module loaded from TCPModule.dll through InstanceFactory. Start
 * runs three calls, and each one builds a request from a Hashtable of connection parameters,
 * executes it and logs the response dump. The cases cover a full parameter set, a timeout value
 * that is not a number, and a null validating string.
 */
namespace dradaria.agent.test
{
	using System;
	using System.Collections;
	using log4net;
	using framework;
	using framework.util;
	using factory;

	internal class NntpTest
	{
		public static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(dradaria.agent.test.NntpTest)));

		public void start()
		{
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("1. Simulating a sucessful scan with all parameters");
			}
			// Here the command string comes before the validating string, the reverse of
			// GenericTcpTest's simulateCall. The command ends with a carriage return and line
			// feed.
			simulateCall("192.168.20.3","143","200000","LOGIN xxxx xxxxx \r\n","OK");

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("3. Simulating a sucessful scan with all parameters");
			}
			// The timeout is passed as text, so a non-numeric value reaches the module unchanged,
			// and the module decides how to treat it.
			simulateCall("192.168.20.3","143", "kkkk","LOGIN xxxx xxxxx \r\n","bbbbb");


			if (Logger.IsInfoEnabled)
			{
				Logger.Info("3. Simulating a msiconfigred by NOT specifying mandatory INPUT param: Target URI");
			}
			simulateCall("192.168.20.3","143", "200000","LOGIN xxxx xxxxx \r\n",null);
		}

		/// <summary>
		/// No prefix key is set here, unlike the GenericTcp requests.
		/// </summary>
		private void simulateCall(string targetUri, string port, string timeout, String cmdString, String validating_string)
		{
			Hashtable h = new Hashtable();

			h.Add(Keys.TASK_ID, "123123");
			h.Add(Keys.TARGET_URI, targetUri);
			h.Add(Keys.PORT, port);
			h.Add(Keys.TIMEOUT_VAL, timeout);
			h.Add(Keys.VALIDATING_STRING, validating_string);
			h.Add(Keys.SEND_CMD_STRING, cmdString);

			DTORequest request = new DTORequest(h);
			NBaseModule tcpScan = InstanceFactory.GetInstanceOfClass("TCPModule.dll","dradaria.agent.module.tcp.Nntp");
			DTOResponse response = tcpScan.Execute(request);
			if (Logger.IsInfoEnabled)
			{
				Logger.Info(response.dumpToString());
			}			
		}


		/// <summary>
		/// Builds the request without a Keys.PORT entry; the rest matches simulateCall.
		/// </summary>
		private void simulateCall_MissingParam(string targetUri, string port, string timeout, string prefix, string validating_string, String cmdString)
		{
			Hashtable h = new Hashtable();

			h.Add(Keys.TASK_ID, "123123");
			h.Add(Keys.TARGET_URI, targetUri);
			h.Add(Keys.TIMEOUT_VAL, timeout);
			h.Add(Keys.VALIDATING_STRING, validating_string);
			h.Add(Keys.SEND_CMD_STRING, cmdString);

			DTORequest request = new DTORequest(h);
			NBaseModule tcpScan = InstanceFactory.GetInstanceOfClass("TCPModule.dll","dradaria.agent.module.tcp.Nntp");
			DTOResponse response = tcpScan.Execute(request);
			if (Logger.IsInfoEnabled)
			{
				Logger.Info(response.dumpToString());
			}			

		}
	}
}
