using System;

namespace RallaRixService
{
    /// <summary>
    /// One probe quality sample: the ping to the XMPP server in ms, or -1 when it failed.
    /// </summary>
    public class ProbeQualityData
    {
        public long Ping;
        public DateTime Timestamp;
    }
}
