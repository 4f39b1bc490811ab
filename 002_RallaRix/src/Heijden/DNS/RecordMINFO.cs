/*
 * Parses an MINFO record's data as two domain names read in order, RMAILBX then EMAILBX, and
 * prints them separated by a space.
 */
namespace Heijden.DNS
{
    public class RecordMINFO : Record
    {
        public string RMAILBX;
        public string EMAILBX;

        public RecordMINFO(RecordReader rr)
        {
            RMAILBX = rr.ReadDomainName();
            EMAILBX = rr.ReadDomainName();
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", RMAILBX, EMAILBX);
        }
    }
}
