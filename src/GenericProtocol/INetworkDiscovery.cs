using System.Net;
using System.Threading.Tasks;

namespace GenericProtocol
{
    /// <summary>
    /// The default port 15000 equals Constants.DiscoveryPort, so the two must change together.
    /// </summary>
    public interface INetworkDiscovery
    {
        /// <summary>
        /// Discover all BusyBox Servers in network
        /// </summary>
        /// <param name="port">Expected port of servers</param>
        Task<IDiscoveryResult> Discover(int port = 15000);

        /// <summary>
        /// Host service that responses for Client search requests
        /// </summary>
        void Host(IPAddress networkIp, int port = 15000);
    }
}
