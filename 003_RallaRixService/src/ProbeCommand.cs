/*
 * Groups a sender Jid, a command string and an IQ reply object.
 */
using agsXMPP;
using agsXMPP.protocol.client;

namespace RallaRixService
{
    public class ProbeCommand
    {
        public Jid From;
        public string Command;
        public IQ IqResult;
    }
}
