namespace Heijden.DNS
{
    public enum Class : ushort
    {
        /// <summary>
        /// Values match the DNS wire class codes.
        /// </summary>
        IN = 1,		// the Internet
        CS = 2,		// the CSNET class (Obsolete)
        CH = 3,		// the CHAOS class
        HS = 4		// Hesiod
    }
}
