/*
 * Reads a DNS NULL record's data as raw bytes whose count comes from the RDLENGTH field.
 */
using System;

namespace Heijden.DNS
{
	public class RecordNULL : Record
	{
		public byte[] ANYTHING;

		public RecordNULL(RecordReader rr)
		{
			// go back the RDLENGTH bytes
			rr.Position -= 2;
			UInt16 rdlength = rr.ReadUInt16();
			ANYTHING = new byte[rdlength];
			ANYTHING = rr.ReadBytes(rdlength);

		}
		public override string ToString()
		{
			// Prints only the byte count, never the data itself.
			return String.Format("...binary data... ({0}) bytes", ANYTHING.Length);
		}
	}
}
