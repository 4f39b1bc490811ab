/*
 * Parses a DNS WKS record into a dotted IPv4 address, a protocol number and a trailing bitmap.
 */
using System;

namespace Heijden.DNS
{
	public class RecordWKS : Record
	{
		public string ADDRESS;
		public int PROTOCOL;
		public byte[] BITMAP;

		public RecordWKS(RecordReader rr)
		{
			UInt16 RDLENGTH = rr.ReadUInt16(-2);

			ADDRESS = string.Format("{0}.{1}.{2}.{3}", rr.ReadByte(), rr.ReadByte(), rr.ReadByte(), rr.ReadByte());
			PROTOCOL = rr.ReadByte();

			// The bitmap gets what is left after the 5 fixed bytes, e.g. an RDLENGTH of 9 leaves a
			// 4-byte bitmap.
			RDLENGTH -= 4 + 1;	// INFO: IP + PROTOCOL

			BITMAP = new byte[RDLENGTH];
			BITMAP = rr.ReadBytes(RDLENGTH);
		}

		public override String ToString()
		{
			return String.Format("{0} {1}", ADDRESS, PROTOCOL);
		}

	}
}
