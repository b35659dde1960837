// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
using System.Net;

namespace FlxConnectClient
{
    public class ProductComm
    {
        public bool ProxyUseDefaultCredentials { get; set; }

        public string ProxyServer { get; set; }

        public NetworkCredential ProxyCredentials { get; set; }
    }
}
