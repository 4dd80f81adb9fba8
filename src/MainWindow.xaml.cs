/*
 * Main window that links the UI to a BluetoothService, used as the data context, and to an
 * optional ActivationService. After the first render it starts the virtual gamepad and a device
 * scan. The user picks a device in a dialog and starts cadence on it. The options menu chooses how
 * movement is output, and the license menu opens activation or info dialogs or deactivates this
 * PC. The window owns both services and disposes them when it closes.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using QuaroRia.Models;
using QuaroRia.Services;
using QuaroRia.Views;

namespace QuaroRia
{
    public partial class MainWindow : Window
    {
        private readonly BluetoothService _bluetooth = new BluetoothService();
        private readonly ActivationService _activationService;
        /// <summary>
        /// This stays null until a device is picked in the selection dialog. ConnectAndStart_Click
        /// passes it on unchanged, even when it is null.
        /// </summary>
        private BluetoothDeviceInfo _selectedDevice;
        /// <summary>
        /// Remembers the last gamepad variant so that clicking the Gamepad entry reapplies it. It
        /// starts at the enum's default value.
        /// </summary>
        private MovementOutputMode _selectedGamepadMode;

        public MainWindow(ActivationService activationService = null)
        {
            InitializeComponent();
            _activationService = activationService;
            WindowThemeService.ApplyDarkTitleBar(this);
            DataContext = _bluetooth;
            // With no activation service, which is the parameter's default, the license menu is
            // hidden and its handlers return early.
            LicenseToggle.Visibility = _activationService == null ? Visibility.Collapsed : Visibility.Visible;
            UpdateLicenseMenuState();
            ContentRendered += MainWindow_ContentRendered;
            // The service is disposed here, so App must not dispose it once MainWindow has it.
            Closed += (_, __) =>
            {
                _bluetooth.Dispose();
                _activationService?.Dispose();
            };
        }

        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            // Unsubscribing makes the deferred initialisation run only on the first render.
            ContentRendered -= MainWindow_ContentRendered;
            Opacity = 1d;
            // ContextIdle defers gamepad setup and scanning until pending render and input work is
            // done, so the window appears before these start.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                _bluetooth.InitializeVirtualGamepad();
                _bluetooth.StartScan();
            }));
        }

        private void SelectBluetoothDevice_Click(object sender, RoutedEventArgs e)
        {
            OptionsToggle.IsChecked = false;
            var window = new DeviceSelectionWindow(_bluetooth, _selectedDevice) { Owner = this };
            // If the dialog is cancelled or nothing is chosen, the previous selection and its
            // label stay as they were.
            if (!window.ShowDialog().GetValueOrDefault() || window.SelectedDevice == null)
            {
                return;
            }

            _selectedDevice = window.SelectedDevice;
            SelectedDeviceText.Text = "Selected device: " + _selectedDevice.Name;
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            OptionsToggle.IsChecked = false;
            _bluetooth.Disconnect();
        }

        private void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            CloseLicenseMenu();
            if (_activationService == null)
            {
                return;
            }

            var window = new ActivationWindow(_activationService, "Enter your Bike2Game activation code.", false) { Owner = this };
            if (window.ShowDialog().GetValueOrDefault())
            {
                UpdateLicenseMenuState();
            }
        }

        private void LicenseInformation_Click(object sender, RoutedEventArgs e)
        {
            CloseLicenseMenu();
            if (_activationService == null)
            {
                return;
            }

            new LicenseInfoWindow(_activationService) { Owner = this }.ShowDialog();
        }

        private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            CloseLicenseMenu();
            // Only a full license can be deactivated. A trial or a missing entitlement returns
            // without prompting.
            if (_activationService?.CurrentEntitlement?.Kind != EntitlementKind.License)
            {
                return;
            }

            if (MessageBox.Show(this,
                    "Deactivate Bike2Game on this PC? The app will close and the license can then be activated on another PC.",
                    "Deactivate this PC",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Disabling the button blocks a second request while the first is awaited. On failure,
            // UpdateLicenseMenuState re-enables it from the current entitlement.
            DeactivateLicenseButton.IsEnabled = false;
            ActivationResult result = await _activationService.DeactivateAsync();
            if (!result.Success)
            {
                MessageBox.Show(this, result.Message, "Bike2Game deactivation", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateLicenseMenuState();
                return;
            }

            MessageBox.Show(this, result.Message, "Bike2Game deactivated", MessageBoxButton.OK, MessageBoxImage.Information);
            // Closing disposes both services. Since App set OnMainWindowClose, the whole app then
            // exits.
            Close();
        }

        private void OptionsToggle_Checked(object sender, RoutedEventArgs e)
        {
            // The options and license toggles are mutually exclusive. Checking either one unchecks
            // the other.
            LicenseToggle.IsChecked = false;
        }

        private void LicenseToggle_Checked(object sender, RoutedEventArgs e)
        {
            OptionsToggle.IsChecked = false;
            GamepadSubmenuPanel.Visibility = Visibility.Collapsed;
            UpdateLicenseMenuState();
        }

        private void GamepadMenu_Click(object sender, RoutedEventArgs e)
        {
            // Applies the remembered gamepad variant straight away. The submenu then lets the user
            // switch between the two gamepad variants.
            _bluetooth.SetMovementOutputMode(_selectedGamepadMode);
            GamepadSubmenuPanel.Visibility = Visibility.Visible;
        }

        private void GamepadMode_Click(object sender, RoutedEventArgs e)
        {
            _selectedGamepadMode = MovementOutputMode.Gamepad;
            _bluetooth.SetMovementOutputMode(MovementOutputMode.Gamepad);
            // Both gamepad variants check the same radio, so it shows the gamepad family rather
            // than the exact variant.
            GamepadModeRadio.IsChecked = true;
            CloseOptionsMenu();
        }

        private void GamepadRightTriggerMode_Click(object sender, RoutedEventArgs e)
        {
            _selectedGamepadMode = MovementOutputMode.GamepadRightTrigger;
            _bluetooth.SetMovementOutputMode(MovementOutputMode.GamepadRightTrigger);
            GamepadModeRadio.IsChecked = true;
            CloseOptionsMenu();
        }

        private void VrChatOscMode_Click(object sender, RoutedEventArgs e)
        {
            _bluetooth.SetMovementOutputMode(MovementOutputMode.VrChatOsc);
            CloseOptionsMenu();
        }

        private void WKeyMode_Click(object sender, RoutedEventArgs e)
        {
            _bluetooth.SetMovementOutputMode(MovementOutputMode.WKey);
            CloseOptionsMenu();
        }

        private void OptionsToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            GamepadSubmenuPanel.Visibility = Visibility.Collapsed;
        }

        private void CloseOptionsMenu()
        {
            GamepadSubmenuPanel.Visibility = Visibility.Collapsed;
            OptionsToggle.IsChecked = false;
        }

        private void CloseLicenseMenu()
        {
            LicenseToggle.IsChecked = false;
        }

        private void UpdateLicenseMenuState()
        {
            // The title and the deactivate button follow the current entitlement. This runs after
            // activation succeeds and whenever the license menu opens, so both track changes.
            bool isTrial = _activationService?.CurrentEntitlement?.Kind == EntitlementKind.Trial;
            Title = isTrial ? "Bike2Game — 7-Day Trial" : "Bike2Game";
            DeactivateLicenseButton.IsEnabled = _activationService?.CurrentEntitlement?.Kind == EntitlementKind.License;
        }

        private async void ConnectAndStart_Click(object sender, RoutedEventArgs e)
        {
            await _bluetooth.StartCadenceAsync(_selectedDevice);
        }
    }
}
