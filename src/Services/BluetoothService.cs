using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices.WindowsRuntime;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaroRia.Models;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace QuaroRia.Services;

/// <summary>
/// Finds cycling speed-and-cadence sensors, reads cadence from the chosen one and drives the
/// selected movement output with it.
/// </summary>
public sealed partial class BluetoothService : ObservableObject, IDisposable
{
    // Cadence falls to 0 once no new crank event has come for this long.
    private static readonly TimeSpan CrankEventTimeout = TimeSpan.FromSeconds(3);

    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly VirtualGamepadService _gamepad = new();
    private readonly OscService _osc = new();
    private readonly KeyboardInputService _keyboard = new();
    private BluetoothLEAdvertisementWatcher? _watcher;
    private BluetoothLEDevice? _device;
    private GattDeviceService? _service;
    private GattCharacteristic? _measurement;
    private MovementOutputMode _mode;
    private CadenceData? _previousReading;
    private DateTimeOffset _lastCrankEventAt;

    [ObservableProperty]
    private string _scanStatus = "Not scanning";

    [ObservableProperty]
    private string _connectionStatus = "Not connected";

    [ObservableProperty]
    private string _cscMeasurementStatus = "No CSC measurement yet";

    [ObservableProperty]
    private string _outputStatus = string.Empty;

    [ObservableProperty]
    private int _cadenceRpm;

    /// <summary>
    /// One entry per Bluetooth address, updated in place, so a selected device stays in the list.
    /// </summary>
    public ObservableCollection<BluetoothDeviceInfo> Devices { get; } = [];

    public void StartScan()
    {
        StopWatcher();
        _watcher = new BluetoothLEAdvertisementWatcher
        {
            // Active mode also requests scan responses, which carry most sensors' names.
            ScanningMode = BluetoothLEScanningMode.Active,
        };
        _watcher.Received += Watcher_Received;
        _watcher.Stopped += Watcher_Stopped;
        ScanStatus = "Scanning for Bluetooth devices...";
        _watcher.Start();
    }

    public void InitializeVirtualGamepad()
    {
        try
        {
            _gamepad.Enable();
            OutputStatus = "Virtual gamepad ready";
        }
        catch (Exception ex)
        {
            OutputStatus = "Virtual gamepad unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// The output that is left is released before the current cadence moves the new one.
    /// </summary>
    public void SetMovementOutputMode(MovementOutputMode mode)
    {
        DriveOutput(0);
        _mode = mode;
        OutputStatus = "Output: " + mode;
        DriveOutput(CadenceRpm);
    }

    public async Task StartCadenceAsync(BluetoothDeviceInfo? device)
    {
        if (device == null)
        {
            ConnectionStatus = "Select a Bluetooth device first.";
            return;
        }

        Disconnect();
        ConnectionStatus = "Connecting to " + device.Name + "...";
        try
        {
            _device = await BluetoothLEDevice.FromBluetoothAddressAsync(device.BluetoothAddress);
            if (_device == null)
            {
                ConnectionStatus = device.Name + " was not found.";
                return;
            }

            GattDeviceServicesResult services = await _device.GetGattServicesForUuidAsync(GattServiceUuids.CyclingSpeedAndCadence);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
            {
                ConnectionStatus = $"{device.Name} has no Cycling Speed and Cadence service ({services.Status}).";
                return;
            }

            _service = services.Services[0];
            GattCharacteristicsResult characteristics = await _service.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.CscMeasurement);
            if (characteristics.Status != GattCommunicationStatus.Success || characteristics.Characteristics.Count == 0)
            {
                ConnectionStatus = $"{device.Name} has no CSC Measurement characteristic ({characteristics.Status}).";
                return;
            }

            _measurement = characteristics.Characteristics[0];
            GattCommunicationStatus status = await _measurement.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status != GattCommunicationStatus.Success)
            {
                ConnectionStatus = $"{device.Name} refused CSC notifications ({status}).";
                return;
            }

            _measurement.ValueChanged += Measurement_ValueChanged;
            ConnectionStatus = "Connected to " + device.Name;
        }
        catch (Exception ex)
        {
            ConnectionStatus = $"Could not connect to {device.Name}: {ex.Message}";
        }
    }

    public void Disconnect()
    {
        if (_measurement != null)
        {
            _measurement.ValueChanged -= Measurement_ValueChanged;
            _measurement = null;
        }

        _service?.Dispose();
        _service = null;
        _device?.Dispose();
        _device = null;
        _previousReading = null;
        CadenceRpm = 0;
        DriveOutput(0);
        ConnectionStatus = "Disconnected";
    }

    public void Dispose()
    {
        StopWatcher();
        Disconnect();
        _gamepad.Dispose();
        _osc.Dispose();
        _keyboard.Dispose();
    }

    private void StopWatcher()
    {
        if (_watcher == null)
        {
            return;
        }

        _watcher.Received -= Watcher_Received;
        _watcher.Stopped -= Watcher_Stopped;
        _watcher.Stop();
        _watcher = null;
    }

    private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
    {
        string name = args.Advertisement.LocalName;
        ulong address = args.BluetoothAddress;
        short rssi = args.RawSignalStrengthInDBm;
        // The list is bound to the window, so it changes only on the context that created this.
        OnContext(() =>
        {
            BluetoothDeviceInfo? device = Devices.FirstOrDefault(d => d.BluetoothAddress == address);
            if (device == null)
            {
                Devices.Add(new BluetoothDeviceInfo { BluetoothAddress = address, Name = name, Rssi = rssi });
                return;
            }

            // Scan responses without a name keep the name seen before.
            if (!string.IsNullOrEmpty(name))
            {
                device.Name = name;
            }

            device.Rssi = rssi;
        });
    }

    private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
    {
        ScanStatus = args.Error == BluetoothError.Success ? "Scan stopped" : "Scan stopped: " + args.Error;
    }

    private void OnContext(Action action)
    {
        if (_context == null)
        {
            action();
        }
        else
        {
            _context.Post(_ => action(), null);
        }
    }

    private void Measurement_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        CadenceData reading = ParseMeasurement(args.CharacteristicValue.ToArray());
        reading.CadenceRpm = ComputeCadence(reading, args.Timestamp);
        _previousReading = reading;
        CscMeasurementStatus = reading.ToString();
        CadenceRpm = (int)Math.Round(reading.CadenceRpm ?? 0);
        DriveOutput(reading.CadenceRpm ?? 0);
    }

    /// <summary>
    /// CSC Measurement: a flags byte, then, little-endian, wheel data (uint32 revolutions, uint16
    /// event time) when bit 0 is set and crank data (uint16 revolutions, uint16 event time in
    /// 1/1024 s) when bit 1 is set.
    /// </summary>
    private static CadenceData ParseMeasurement(byte[] value)
    {
        ReadOnlySpan<byte> data = value.AsSpan(1);
        bool hasWheel = (value[0] & 0x01) != 0;
        bool hasCrank = (value[0] & 0x02) != 0;
        ReadOnlySpan<byte> crank = hasWheel ? data[6..] : data;
        return new CadenceData
        {
            CumulativeWheelRevolutions = hasWheel ? BinaryPrimitives.ReadUInt32LittleEndian(data) : null,
            LastWheelEventTime = hasWheel ? BinaryPrimitives.ReadUInt16LittleEndian(data[4..]) : null,
            CumulativeCrankRevolutions = hasCrank ? BinaryPrimitives.ReadUInt16LittleEndian(crank) : null,
            LastCrankEventTime = hasCrank ? BinaryPrimitives.ReadUInt16LittleEndian(crank[2..]) : null,
        };
    }

    /// <summary>
    /// Null on the first reading and without crank data. While the crank event time is unchanged
    /// the last cadence holds, until no new crank event has come for three seconds.
    /// </summary>
    private double? ComputeCadence(CadenceData reading, DateTimeOffset timestamp)
    {
        if (reading.CumulativeCrankRevolutions is not ushort revolutions
            || reading.LastCrankEventTime is not ushort eventTime)
        {
            return null;
        }

        if (_previousReading?.CumulativeCrankRevolutions is not ushort previousRevolutions
            || _previousReading.LastCrankEventTime is not ushort previousEventTime)
        {
            _lastCrankEventAt = timestamp;
            return null;
        }

        if (eventTime == previousEventTime)
        {
            return timestamp - _lastCrankEventAt >= CrankEventTimeout ? 0 : _previousReading.CadenceRpm;
        }

        _lastCrankEventAt = timestamp;
        // Both 16-bit counters wrap at 65536; the ushort casts take the difference across it.
        return (ushort)(revolutions - previousRevolutions) * 60.0 * 1024 / (ushort)(eventTime - previousEventTime);
    }

    /// <summary>
    /// 60 rpm is full forward. Cadence 0 releases the output: W key up, OSC zero, gamepad neutral.
    /// </summary>
    private void DriveOutput(double cadence)
    {
        float forward = (float)(cadence / 60);
        try
        {
            switch (_mode)
            {
                case MovementOutputMode.Gamepad:
                    _gamepad.SetForward(forward);
                    break;
                case MovementOutputMode.GamepadRightTrigger:
                    _gamepad.SetRightTrigger(forward);
                    break;
                case MovementOutputMode.VrChatOsc:
                    _osc.SetForward(forward, run: cadence >= 90);
                    break;
                case MovementOutputMode.WKey:
                    _keyboard.SetForwardPressed(cadence > 0);
                    break;
            }
        }
        catch (Exception ex)
        {
            OutputStatus = ex.Message;
        }
    }
}
