// Stand-in for the Windows Bluetooth LE stack and a cycling speed-and-cadence sensor, for the tests
// on Linux only; the app builds against the real Windows SDK. It declares, in their real
// namespaces, only what BluetoothService and TestBluetooth call. Its async members return Task, so
// the same code awaits both. A test adds a SimulatedSensor, makes it advertise to running watchers
// and sends it CSC measurement values, which reach subscribers as ValueChanged.
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes { get; } = bytes;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Only buffers made by this stub convert here, and any other IBuffer throws
        /// InvalidCastException. The Windows extension copies the bytes of any buffer.
        /// </summary>
        public static byte[] ToArray(this IBuffer source) => ((ByteBuffer)source).Bytes.ToArray();
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success,
        RadioNotAvailable,
    }

    public sealed class SimulatedSensor
    {
        private static readonly Dictionary<ulong, SimulatedSensor> Sensors = [];

        public SimulatedSensor(ulong address, string name, bool hasCscService = true)
        {
            Address = address;
            Name = name;
            HasCscService = hasCscService;
            lock (Sensors)
            {
                Sensors[address] = this;
            }
        }

        public ulong Address { get; }

        public string Name { get; }

        public bool HasCscService { get; }

        internal GattCharacteristic Measurement { get; } = new();

        public void Advertise(short rssi) =>
            BluetoothLEAdvertisementWatcher.Deliver(new BluetoothLEAdvertisementReceivedEventArgs(Address, rssi, Name));

        public void SendMeasurement(byte[] value, DateTimeOffset timestamp) => Measurement.Notify(value, timestamp);

        internal static SimulatedSensor? Find(ulong address)
        {
            lock (Sensors)
            {
                return Sensors.GetValueOrDefault(address);
            }
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedSensor _sensor;

        private BluetoothLEDevice(SimulatedSensor sensor)
        {
            _sensor = sensor;
        }

        public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Task.FromResult(SimulatedSensor.Find(bluetoothAddress) is { } sensor ? new BluetoothLEDevice(sensor) : null);

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid) =>
            Task.FromResult(new GattDeviceServicesResult(
                _sensor.HasCscService && serviceUuid == GattServiceUuids.CyclingSpeedAndCadence ? [new GattDeviceService(_sensor)] : []));

        /// <summary>
        /// Disposing releases nothing here, unlike Windows, where it frees the device object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive,
        Active,
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; init; } = string.Empty;
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs(ulong address, short rssi, string localName)
    {
        public ulong BluetoothAddress { get; } = address;

        public short RawSignalStrengthInDBm { get; } = rssi;

        public BluetoothLEAdvertisement Advertisement { get; } = new() { LocalName = localName };
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error)
    {
        public BluetoothError Error { get; } = error;
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private static readonly List<BluetoothLEAdvertisementWatcher> Started = [];

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

        /// <summary>
        /// ScanningMode is stored but has no effect here, and every advertisement carries the name.
        /// On Windows only Active mode requests the scan responses that often hold a name.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public void Start()
        {
            lock (Started)
            {
                Started.Add(this);
            }
        }

        public void Stop()
        {
            lock (Started)
            {
                Started.Remove(this);
            }

            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.Success));
        }

        internal static void Deliver(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            BluetoothLEAdvertisementWatcher[] watchers;
            lock (Started)
            {
                watchers = [.. Started];
            }

            foreach (var watcher in watchers)
            {
                watcher.Received?.Invoke(watcher, args);
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
        Indicate,
    }

    public static class GattServiceUuids
    {
        public static Guid CyclingSpeedAndCadence { get; } = new("00001816-0000-1000-8000-00805f9b34fb");
    }

    public static class GattCharacteristicUuids
    {
        public static Guid CscMeasurement { get; } = new("00002a5b-0000-1000-8000-00805f9b34fb");
    }

    public sealed class GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
    {
        /// <summary>
        /// Status is fixed at Success in this stub. On Windows it can report failures such as
        /// Unreachable, which StartCadenceAsync turns into its status message.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;

        public IReadOnlyList<GattDeviceService> Services { get; } = services;
    }

    public sealed class GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
    {
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;

        public IReadOnlyList<GattCharacteristic> Characteristics { get; } = characteristics;
    }

    public sealed class GattDeviceService(SimulatedSensor sensor) : IDisposable
    {
        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid) =>
            Task.FromResult(new GattCharacteristicsResult(
                characteristicUuid == GattCharacteristicUuids.CscMeasurement ? [sensor.Measurement] : []));

        public void Dispose()
        {
        }
    }

    public sealed class GattValueChangedEventArgs(IBuffer value, DateTimeOffset timestamp)
    {
        public IBuffer CharacteristicValue { get; } = value;

        /// <summary>
        /// Here the timestamp is whatever the test passes. On Windows the system sets it when the
        /// notification arrives.
        /// </summary>
        public DateTimeOffset Timestamp { get; } = timestamp;
    }

    public sealed class GattCharacteristic
    {
        private GattClientCharacteristicConfigurationDescriptorValue _configuration;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            // Writing always succeeds here. On Windows the write can return a status other than
            // Success, which StartCadenceAsync reports as a refusal.
            _configuration = clientCharacteristicConfigurationDescriptorValue;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        // A sensor notifies only once the client configuration asks for notifications.
        internal void Notify(byte[] value, DateTimeOffset timestamp)
        {
            if (_configuration == GattClientCharacteristicConfigurationDescriptorValue.Notify)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value), timestamp));
            }
        }
    }
}
