/*
 * Plain holder for a network endpoint: three string properties for IP address, port and protocol,
 * each read and written with no checks or conversion.
 */
namespace dradaria.agent
{
	/// <summary>
	/// Summary description for EndPoint.
	/// </summary>
	internal class EndPoint
	{
		private string m_ipAddress;
		private string m_port;
		private string m_protocol;

		public string IPAddress
		{
			get { return m_ipAddress; }
			set { m_ipAddress = value; }
		}
		public string Port
		{
			get { return m_port; }
			set { m_port = value; }
		}
		public string Protocol
		{
			get { return m_protocol; }
			set { m_protocol = value; }
		}
	}
}
