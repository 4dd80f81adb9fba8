/*
 * Decides at startup whether the app may run. It creates an ActivationService and checks the
 * stored license first, then tries a trial. If both fail, it shows an ActivationWindow as a modal
 * dialog. Once access is granted, the same service is handed to MainWindow, which then owns it.
 */
using System;
using System.Windows;
using QuaroRia.Services;
using QuaroRia.Views;

namespace QuaroRia
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Without explicit shutdown, closing the activation dialog would close the only window
            // and end the process before MainWindow opens.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            ActivationService activationService;
            try
            {
                activationService = new ActivationService();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Bike2Game activation could not start.\n\n" + ex.Message, "Bike2Game activation", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            ActivationResult result = await activationService.ValidateExistingLicenseAsync();
            if (!result.Success)
            {
                result = await activationService.StartTrialAsync();
            }

            if (!result.Success)
            {
                var activationWindow = new ActivationWindow(activationService, result.Message, true);
                MainWindow = activationWindow;
                // A false or null result means the dialog closed without success. No MainWindow
                // will take ownership of the service, so it is disposed here.
                if (!activationWindow.ShowDialog().GetValueOrDefault())
                {
                    activationService.Dispose();
                    Shutdown();
                    return;
                }
            }

            var mainWindow = new MainWindow(activationService);
            MainWindow = mainWindow;
            // This is switched only after MainWindow is assigned, so that closing the main window
            // ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }
    }
}
