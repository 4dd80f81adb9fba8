/*
 * Modal dialog for entering an activation code or starting a trial. Both buttons go through
 * RunAsync, which locks the inputs while the service call runs. On success it sets DialogResult to
 * true, which closes the dialog. On failure it shows the returned message and unlocks the inputs.
 * With allowTrial false, the trial option is hidden, as when the dialog is opened from the main
 * window's license menu.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using QuaroRia.Services;

namespace QuaroRia.Views
{
    public partial class ActivationWindow : Window
    {
        private readonly ActivationService _activationService;

        public ActivationWindow(ActivationService activationService, string initialMessage, bool allowTrial = true)
        {
            InitializeComponent();
            WindowThemeService.ApplyDarkTitleBar(this);
            _activationService = activationService;
            StatusText.Text = initialMessage;
            MachineIdText.Text = "PC ID: " + _activationService.MachineIdDisplay;
            if (!allowTrial)
            {
                StartTrialButton.Visibility = Visibility.Collapsed;
                DescriptionText.Text = "Enter the license code supplied with your purchase.";
            }

            // Focus is set on Loaded because the text box cannot take keyboard focus before the
            // window is shown.
            Loaded += (_, _) => ActivationCodeTextBox.Focus();
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // The text is read only when RunAsync invokes the lambda, after the inputs have been
            // locked.
            await RunAsync("Checking activation code...", () => _activationService.ActivateAsync(ActivationCodeTextBox.Text));
        }

        private async void StartTrialButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync("Starting seven-day trial...", _activationService.StartTrialAsync);
        }

        private async Task RunAsync(string progressMessage, Func<Task<ActivationResult>> operation)
        {
            ActivateButton.IsEnabled = false;
            StartTrialButton.IsEnabled = false;
            ActivationCodeTextBox.IsEnabled = false;
            StatusText.Text = progressMessage;

            ActivationResult result = await operation();
            if (result.Success)
            {
                // Setting DialogResult closes the dialog and makes ShowDialog return true. The
                // inputs stay disabled as it closes.
                DialogResult = true;
                return;
            }

            StatusText.Text = result.Message;
            ActivationCodeTextBox.IsEnabled = true;
            ActivateButton.IsEnabled = true;
            StartTrialButton.IsEnabled = true;
            // Selecting the whole code after a failure lets the user retype it in one go.
            ActivationCodeTextBox.Focus();
            ActivationCodeTextBox.SelectAll();
        }
    }
}
