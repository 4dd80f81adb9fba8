/*
 * A dialog that lists the Bluetooth service's devices by binding to the service itself and
 * preselects the device chosen last time. Rescan starts a new scan. Select stores the highlighted
 * device and closes the dialog with DialogResult true.
 */
using System.Windows;
using QuaroRia.Models;
using QuaroRia.Services;

namespace QuaroRia.Views;

public partial class DeviceSelectionWindow : Window
{
    private readonly BluetoothService _bluetooth;
    public BluetoothDeviceInfo? SelectedDevice { get; private set; }

    public DeviceSelectionWindow(BluetoothService bluetooth,
        BluetoothDeviceInfo? selectedDevice)
    {
        InitializeComponent();
        WindowThemeService.ApplyDarkTitleBar(this);
        _bluetooth = bluetooth;
        SelectedDevice = selectedDevice;
        DataContext = _bluetooth;
        DevicesList.SelectedItem = SelectedDevice;
    }

    private void Rescan_Click(object sender, RoutedEventArgs e)
    {
        _bluetooth.StartScan();
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        // With nothing highlighted, the dialog simply stays open.
        if (DevicesList.SelectedItem is not BluetoothDeviceInfo device)
            return;
        SelectedDevice = device;
        DialogResult = true;
    }
}
