/*
 * Names the TCP and UDP transport protocols, numerically equal to System.Net.Sockets.ProtocolType,
 * so casting between them keeps the protocol.
 */
namespace PacketTranslator
{
    public enum ProtocolType
    {
        Tcp = System.Net.Sockets.ProtocolType.Tcp,
        Udp = System.Net.Sockets.ProtocolType.Udp,
    }
}
