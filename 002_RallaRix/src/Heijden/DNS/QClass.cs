namespace Heijden.DNS
{
    public enum QClass : ushort
    {
        IN = 1,			// the Internet
        CS = 2,			// the CSNET class (Obsolete)
        CH = 3,			// the CHAOS class
        HS = 4,			// Hesiod
        /// <summary>
        /// ANY is valid only in queries, so it is absent from Class.
        /// </summary>
        ANY = 255		// any class
    }
}
