/*
 * Fills a read-only licence panel from the activation service's machine id and current entitlement
 * when the window is created. With no entitlement, it shows placeholder texts. Otherwise it labels
 * the edition and verification state, and formats the expiry and the time left. The values are not
 * refreshed while the window stays open.
 */
using System;
using System.Windows;
using QuaroRia.Services;

namespace QuaroRia.Views;

public partial class LicenseInfoWindow : Window
{
    public LicenseInfoWindow(ActivationService activationService)
    {
        InitializeComponent();
        WindowThemeService.ApplyDarkTitleBar(this);
        MachineIdText.Text = activationService.MachineIdDisplay;

        EntitlementInfo? entitlement = activationService.CurrentEntitlement;
        if (entitlement is null)
        {
            EditionText.Text = "No active entitlement";
            VerificationText.Text = "Not verified";
            ExpirationLabel.Text = "Expiration";
            ExpirationText.Text = "Unavailable";
            RemainingText.Text = string.Empty;
            SummaryText.Text = "Bike2Game has no active trial or paid license.";
            return;
        }

        bool isTrial = entitlement.Kind == EntitlementKind.Trial;
        EditionText.Text = isTrial ? "7-day trial" : "Full license";
        VerificationText.Text = entitlement.IsOffline
            ? "Cached offline entitlement" : "Verified online";
        // For a full licence, the expiry marks the end of offline access rather than of the
        // licence.
        ExpirationLabel.Text = isTrial ? "Trial ends" : "Offline access until";
        ExpirationText.Text = entitlement.ExpiresAt.ToLocalTime().ToString("f");
        SummaryText.Text = isTrial
            ? "All Bike2Game features are available during the trial. Activate a license before the trial ends to continue using the app."
            : "Bike2Game is activated. Online validation refreshes the seven-day offline access period.";

        // Measured once when the window opens; an expiry already passed shows the expired text
        // instead.
        TimeSpan remaining = entitlement.ExpiresAt - DateTimeOffset.UtcNow;
        RemainingText.Text = remaining <= TimeSpan.Zero
            ? (isTrial ? "Trial expired" : "Offline access expired")
            : FormatRemaining(remaining, isTrial);
    }

    private static string FormatRemaining(TimeSpan remaining, bool isTrial)
    {
        // With days left, 2 days 5 hours reads "2 days, 5 hours". Under a day, hours are rounded
        // up and kept at least 1, so 30 minutes reads "1 hour(s)".
        string value = remaining.Days > 0
            ? $"{remaining.Days} day{(remaining.Days == 1 ? string.Empty : "s")}, {remaining.Hours} hour{(remaining.Hours == 1 ? string.Empty : "s")}"
            : $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalHours))} hour(s)";
        return isTrial ? $"Trial remaining: {value}"
            : $"Offline time remaining: {value}";
    }
}
