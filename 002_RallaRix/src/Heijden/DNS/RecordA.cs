/*
 * Reads a DNS A record's four address bytes into an IPAddress and prints it in dotted form.
 */
using System.Net;

namespace Heijden.DNS
{
    public class RecordA : Record
    {
        public IPAddress Address;

        public RecordA(RecordReader rr)
        {
            Address = new IPAddress(rr.ReadBytes(4));
        }

        public override string ToString()
        {
            return Address.ToString();
        }
    }
}
