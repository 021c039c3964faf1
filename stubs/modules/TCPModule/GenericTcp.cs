// Stand-in for the TCP module: connects to the target, sends the command and validates the answer.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using dradaria.agent.framework;

namespace dradaria.agent.module.tcp
{
    public class GenericTcp : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            string host = ModuleResult.Parameter(request, Keys.TARGET_URI);
            string port = ModuleResult.Parameter(request, Keys.PORT);
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(port))
            {
                return ModuleResult.Scan(request, Constant.eCategoryState.MisConfigured, "Target URI and port are required");
            }
            int timeout = (int)(double.Parse(ModuleResult.Parameter(request, Keys.TIMEOUT_VAL) ?? "10") * 1000);
            string command = ModuleResult.Parameter(request, Keys.SEND_CMD_STRING);
            string expected = ModuleResult.Parameter(request, Keys.VALIDATING_STRING);
            Stopwatch watch = Stopwatch.StartNew();
            string answer;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(host, int.Parse(port)).Wait(timeout)) throw new TimeoutException("Connect timed out");
                    client.Client.Blocking = true;
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = timeout;
                    if (!string.IsNullOrEmpty(command))
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n\r\n"); // a blank line ends a request line protocol's command
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    byte[] buffer = new byte[4096];
                    int read = string.IsNullOrEmpty(expected) ? 0 : stream.Read(buffer, 0, buffer.Length);
                    answer = Encoding.ASCII.GetString(buffer, 0, read).Trim();
                }
            }
            catch (Exception e)
            {
                return ModuleResult.Scan(request, Constant.eCategoryState.UnableToConnect, e.Message);
            }
            string responseTime = watch.ElapsedMilliseconds.ToString();
            if (!string.IsNullOrEmpty(expected) && answer.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return ModuleResult.Scan(request, Constant.eCategoryState.Failed, "Unexpected answer: " + answer, "ResponseTime", responseTime, "Response", answer);
            }
            return ModuleResult.Scan(request, Constant.eCategoryState.Normal, null, "ResponseTime", responseTime, "Response", answer);
        }
    }
}
