/*
 * Bundles a server and a count with the pings dictionary passed in. The constructor stores that
 * same dictionary instance, so writes through Pings reach the caller's dictionary.
 */
using System.Collections.Generic;

namespace RallaRix
{
    public class PingParameter
    {
        public wsServers.Server Server { get; set; }
        public int Count { get; set; }

        public Dictionary<wsServers.Server, double> Pings;

        public PingParameter(Dictionary<wsServers.Server, double> pings, wsServers.Server server, int count)
        {
            Pings = pings;
            Server = server;
            Count = count;
        }
    }
}
