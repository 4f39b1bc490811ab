/*
 * Stores an SPF record's RDATA as raw bytes, their count read as a 16-bit length; ToString returns
 * a fixed placeholder.
 */
namespace Heijden.DNS
{
    public class RecordSPF : Record
    {
        public byte[] RDATA;

        public RecordSPF(RecordReader rr)
        {
            ushort rdlength = rr.ReadUInt16(-2);
            RDATA = rr.ReadBytes(rdlength);
        }

        public override string ToString()
        {
            return string.Format("not-used");
        }
    }

}
