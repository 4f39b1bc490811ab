namespace Heijden.DNS
{
    /// <summary>
    /// The base of the resource record data classes (the RDATA of RFC 1035, 3.3).
    /// </summary>
    public abstract class Record
    {
    }
}
