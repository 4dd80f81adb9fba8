/*
 * Creates a Bluetooth LE advertisement watcher and sets its scanning mode to active.
 */
using Windows.Devices.Bluetooth.Advertisement;

namespace QuaroRia.Services;

public class TestBluetooth
{
    public void Test()
    {
        var watcher = new BluetoothLEAdvertisementWatcher();
        watcher.ScanningMode = BluetoothLEScanningMode.Active;
    }
}
