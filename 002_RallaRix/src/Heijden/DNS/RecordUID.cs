/*
 * Keeps the record's raw data: it reads a length with ReadUInt16(-2), then reads that many bytes;
 * ToString always returns "not-used".
 */
namespace Heijden.DNS
{
    public class RecordUID : Record
    {
        public byte[] RDATA;

        public RecordUID(RecordReader rr)
        {
            ushort Len = rr.ReadUInt16(-2);

            RDATA = rr.ReadBytes(Len);
        }

        public override string ToString()
        {
            return string.Format("not-used");
        }
    }
}
