/*
 * Holds a discovered device's name and signal strength as observable properties, with a fixed
 * address and a "name (rssi dBm)" text form.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuaroRia.Models;

public partial class BluetoothDeviceInfo : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private short _rssi;

    public ulong BluetoothAddress { get; init; }

    public override string ToString() => $"{Name} ({Rssi} dBm)";
}
