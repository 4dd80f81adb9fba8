/*
 * Drives BluetoothService through the simulated Windows radio and checks scan listing, cadence,
 * output and connection status. A SimulatedSensor registers itself by address when it is
 * constructed, so StartCadenceAsync can find it by address alone. The OSC test reads the UDP
 * datagrams that the service sends, in the order they were sent. Each output update is read as a
 * Vertical message followed by a Run message. Measurement builds CSC packets whose crank data
 * follows wheel data.
 */
using QuaroRia.Models;
using QuaroRia.Services;
using Windows.Devices.Bluetooth;
using Xunit;

namespace QuaroRia.Tests;

/// <summary>
/// Shares its collection with OscServiceTests, because both bind the OSC port 9000 and use the
/// static sensor and watcher lists. Tests in one collection never run at the same time.
/// </summary>
[Collection(RadioAndOscPort.Name)]
public sealed class BluetoothServiceTests
{
    private static readonly DateTimeOffset Start = DateTimeOffset.UnixEpoch;

    [Fact]
    public void ScanListsEachSensorOnceWithItsLatestRssi()
    {
        var bike = new SimulatedSensor(0xA1, "Bike");
        var trainer = new SimulatedSensor(0xA2, "Trainer");
        // The list changes inline, in order, as on the window's context; xunit's own would not.
        SynchronizationContext.SetSynchronizationContext(null);
        using var bluetooth = new BluetoothService();

        bluetooth.StartScan();
        bike.Advertise(-70);
        trainer.Advertise(-80);
        bike.Advertise(-60);

        // The bike's -70 was replaced in place by -60, and the entries stay in the order in which
        // each sensor was first seen.
        Assert.Equal(["Bike (-60 dBm)", "Trainer (-80 dBm)"], bluetooth.Devices.Select(device => device.ToString()));
    }

    [Fact]
    public async Task CadenceDrivesOscUntilDisconnect()
    {
        var sensor = new SimulatedSensor(0xB1, "Cadence");
        SynchronizationContext.SetSynchronizationContext(null);
        // The listener must be bound before any output is sent, or the first Vertical and Run
        // messages are lost.
        using var listener = new OscListener();
        using var bluetooth = new BluetoothService();
        bluetooth.SetMovementOutputMode(MovementOutputMode.VrChatOsc);
        // Cadence is still 0, so switching to OSC sends a release: Vertical 0 and Run 0.
        AssertOsc(listener, 0f, 0);
        bluetooth.StartScan();
        sensor.Advertise(-50);
        await bluetooth.StartCadenceAsync(bluetooth.Devices.Single());
        Assert.Equal("Connected to Cadence", bluetooth.ConnectionStatus);
        // Connecting drops any earlier connection and releases the output.
        AssertOsc(listener, 0f, 0);

        // The first reading has no previous reading to compare with, so the cadence is null and
        // the output is driven with 0.
        sensor.SendMeasurement(Measurement(0, 0), Start);
        AssertOsc(listener, 0f, 0);
        // One revolution in 2048/1024 s is 30 rpm, half forward.
        sensor.SendMeasurement(Measurement(1, 2048), Start.AddSeconds(2));
        Assert.Equal(30, bluetooth.CadenceRpm);
        Assert.Contains("Crank revs: 1, event time: 2048", bluetooth.CscMeasurementStatus);
        AssertOsc(listener, 0.5f, 0);
        // 90 rpm runs.
        sensor.SendMeasurement(Measurement(4, 4096), Start.AddSeconds(4));
        // 3 revolutions in 2048/1024 s gives 3 * 60 * 1024 / 2048 = 90 rpm. Forward is then 1.5,
        // which arrives as Vertical 1, and 90 is at least 90, so Run is 1.
        AssertOsc(listener, 1f, 1);

        bluetooth.Disconnect();
        Assert.Equal(0, bluetooth.CadenceRpm);
        AssertOsc(listener, 0f, 0);
    }

    [Fact]
    public async Task CadenceAllowsForRolloverHoldsThenFallsToZeroWhileAFailingOutputReportsItself()
    {
        var sensor = new SimulatedSensor(0xC1, "Cadence");
        using var bluetooth = new BluetoothService();
        // Windows input can't be sent here, so the W key output fails on every reading.
        bluetooth.SetMovementOutputMode(MovementOutputMode.WKey);
        await bluetooth.StartCadenceAsync(new BluetoothDeviceInfo { BluetoothAddress = 0xC1, Name = "Cadence" });

        sensor.SendMeasurement(Measurement(65535, 65000), Start);
        // Both counters wrap: 2 revolutions in 2048/1024 s.
        sensor.SendMeasurement(Measurement(1, 1512), Start.AddSeconds(2));
        // (ushort)(1 - 65535) = 2 revolutions and (ushort)(1512 - 65000) = 2048 ticks, so 2 * 60 *
        // 1024 / 2048 = 60 rpm.
        Assert.Equal(60, bluetooth.CadenceRpm);
        Assert.Contains("user32", bluetooth.OutputStatus);

        // The event time is unchanged and the last crank event was 2.9 s ago, under the 3 s
        // timeout, so the 60 rpm cadence holds. At 5 s exactly 3 s have passed, so the cadence
        // falls to 0.
        sensor.SendMeasurement(Measurement(1, 1512), Start.AddSeconds(4.9));
        Assert.Equal(60, bluetooth.CadenceRpm);
        sensor.SendMeasurement(Measurement(1, 1512), Start.AddSeconds(5));
        Assert.Equal(0, bluetooth.CadenceRpm);
    }

    [Fact]
    public async Task StartCadenceReportsNoDeviceAndNoCscService()
    {
        // The constructor registers the sensor by address, so the object needs no variable.
        new SimulatedSensor(0xD1, "Heart rate", hasCscService: false);
        using var bluetooth = new BluetoothService();

        await bluetooth.StartCadenceAsync(null);
        Assert.Equal("Select a Bluetooth device first.", bluetooth.ConnectionStatus);

        await bluetooth.StartCadenceAsync(new BluetoothDeviceInfo { BluetoothAddress = 0xD1, Name = "Heart rate" });
        Assert.StartsWith("Heart rate has no Cycling Speed and Cadence service", bluetooth.ConnectionStatus);
    }

    /// <summary>
    /// A CSC Measurement with wheel data before the crank data, so the crank offset is exercised.
    /// </summary>
    private static byte[] Measurement(ushort crankRevolutions, ushort crankEventTime) =>
        [0x03, 9, 9, 9, 9, 7, 7, (byte)crankRevolutions, (byte)(crankRevolutions >> 8), (byte)crankEventTime, (byte)(crankEventTime >> 8)];

    /// <summary>
    /// Each value is boxed, so the float must match exactly; 0.5f and 1f are exact in binary.
    /// </summary>
    private static void AssertOsc(OscListener listener, float vertical, int run)
    {
        Assert.Equal(("/input/Vertical", (object)vertical), listener.Receive());
        Assert.Equal(("/input/Run", (object)run), listener.Receive());
    }
}
