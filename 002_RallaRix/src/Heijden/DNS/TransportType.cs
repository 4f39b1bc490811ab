/*
 * Names the two transports, UDP and TCP, a DNS exchange can use.
 */
namespace Heijden.DNS
{
    public enum TransportType
    {
        Udp,
        Tcp,
    }

}
