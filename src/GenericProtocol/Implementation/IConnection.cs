/*
 * Shared networking declarations: callback delegates keyed by an IP endpoint, a three-state
 * connection status, and internal buffer-size, backlog and timing constants.
 */
using System.Net;
using System.Net.Sockets;

#nullable enable

namespace GenericProtocol.Implementation
{
    public delegate void ConnectionContextHandler(IPEndPoint endPoint);

    /// <summary>
    /// The values are explicit, so Disconnected, being 0, is also the default value of a
    /// ConnectionStatus field.
    /// </summary>
    public enum ConnectionStatus
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
    }
    
    internal static class Constants
    {
        internal const int ReceiveBufferSize = 1024;
        internal const int SendBufferSize = 1024;
        internal const int LeadingByteSize = 4;
        internal const int MaxConnectionsBacklog = 10;
        internal const int PingDelay = 5000;
        internal const int ReconnectInterval = 500;
        /// <summary>
        /// The default port of INetworkDiscovery's Discover and Host.
        /// </summary>
        internal const int DiscoveryPort = 15000;
    }

    /// <summary>
    /// Because T is contravariant, a handler written for a base message type can be used where one
    /// for a derived type is expected.
    /// </summary>
    public delegate void ReceivedHandler<in T>(IPEndPoint senderEndPoint, T message);
}
