/*
 * Read-only shape of a discovery result: a flag, a host count and a sequence of IP endpoints.
 */
using System.Collections.Generic;
using System.Net;

namespace GenericProtocol
{
    public interface IDiscoveryResult
    {
        bool Any { get; }
        int HostsCount { get; }
        IEnumerable<IPEndPoint> Hosts { get; }
    }
}
