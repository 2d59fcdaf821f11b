using System.Net;
using System.Threading.Tasks;

namespace GenericProtocol
{
    /// <summary>
    /// Both calls default to Constants.DiscoveryPort.
    /// </summary>
    public interface INetworkDiscovery
    {
        /// <summary>
        /// Discover all BusyBox Servers in network
        /// </summary>
        /// <param name="port">Expected port of servers</param>
        Task<IDiscoveryResult> Discover(int port = Implementation.Constants.DiscoveryPort);

        /// <summary>
        /// Host service that responses for Client search requests
        /// </summary>
        void Host(IPAddress networkIp, int port = Implementation.Constants.DiscoveryPort);
    }
}
