/*
 * Holds the host, port and cookie strings a device needs to connect back; StartApp passes them as
 * the command line.
 */
namespace WindowsSms
{
	public class EndpointParameters
	{
		private string host;
		private string port;
		private string cookie;
		public string Host
		{
			get{return host;}
		}
		public string Port
		{
			get{return port;}
		}
		public string Cookie
		{
			get{return cookie;}
		}
		public EndpointParameters(string host, string port, string cookie)
		{
			this.host = host;
			this.port = port;
			this.cookie = cookie;
		}
	}
}
