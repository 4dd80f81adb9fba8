// Stand-in for the BuildSoft.OscCore package, which is not served: a small working OSC 1.0 client.
// Each Send sends one message as one UDP datagram: the address pattern, the type tag, then the
// 32-bit big-endian argument.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace BuildSoft.OscCore;

public sealed class OscClient : IDisposable
{
    // Not connected, so an ICMP "port unreachable" from a closed port never fails a later Send.
    private readonly UdpClient _udp = new();
    private readonly string _host;
    private readonly int _port;

    public OscClient(string address, int port)
    {
        _host = address;
        _port = port;
    }

    public void Send(string address, float value) => Send(address, 'f', BitConverter.SingleToInt32Bits(value));

    public void Send(string address, int value) => Send(address, 'i', value);

    public void Dispose() => _udp.Dispose();

    private void Send(string address, char typeTag, int argument)
    {
        var message = new List<byte>();
        AddPadded(message, address);
        AddPadded(message, "," + typeTag);
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, argument);
        message.AddRange(bytes);
        _udp.Send(message.ToArray(), message.Count, _host, _port);
    }

    // Strings are NUL-terminated and padded with NULs to a multiple of 4 bytes.
    private static void AddPadded(List<byte> message, string text)
    {
        message.AddRange(Encoding.ASCII.GetBytes(text));
        do
        {
            message.Add(0);
        }
        while (message.Count % 4 != 0);
    }
}
