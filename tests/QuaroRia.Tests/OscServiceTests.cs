using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using QuaroRia.Services;
using Xunit;

namespace QuaroRia.Tests;

// Tests that listen on OscService's fixed port or use the simulated radio never run at once.
[CollectionDefinition(Name)]
public sealed class RadioAndOscPort
{
    public const string Name = "Radio and OSC port";
}

/// <summary>
/// Receives the OSC messages that OscService sends to 127.0.0.1:9000.
/// </summary>
public sealed class OscListener : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 9000));

    public OscListener()
    {
        _udp.Client.ReceiveTimeout = 5000;
    }

    /// <summary>
    /// The address pattern and the argument, a float for type tag f and an int for i.
    /// </summary>
    public (string Address, object Value) Receive()
    {
        IPEndPoint? remote = null;
        byte[] data = _udp.Receive(ref remote);
        string address = Encoding.ASCII.GetString(data, 0, Array.IndexOf(data, (byte)0));
        int argument = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(data.Length - 4));
        return (address, data[^7] == 'f' ? (object)BitConverter.Int32BitsToSingle(argument) : argument);
    }

    public void Dispose() => _udp.Dispose();
}

[Collection(RadioAndOscPort.Name)]
public sealed class OscServiceTests
{
    [Fact]
    public void SetForwardSendsClampedVerticalAndRunThenZerosOnDispose()
    {
        using var listener = new OscListener();
        var osc = new OscService();

        osc.SetForward(1.4f, true);
        Assert.Equal(("/input/Vertical", (object)1f), listener.Receive());
        Assert.Equal(("/input/Run", (object)1), listener.Receive());

        osc.Dispose();
        Assert.Equal(("/input/Vertical", (object)0f), listener.Receive());
        Assert.Equal(("/input/Run", (object)0), listener.Receive());
    }
}
