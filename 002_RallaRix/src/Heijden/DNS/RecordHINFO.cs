/*
 * Reads a host-info record as two consecutive strings, CPU then OS, and formats them as "CPU=…
 * OS=…".
 */
namespace Heijden.DNS
{
	public class RecordHINFO: Record
	{
	    public string CPU;
	    public string OS;

        public RecordHINFO(RecordReader rr)
		{
            this.CPU = rr.ReadString();
            this.OS = rr.ReadString();
		}
	    public override string ToString()
		{
            return string.Format("CPU={0} OS={1}", this.CPU,this.OS);
		}
	}
}
