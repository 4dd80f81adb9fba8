/*
 * Runs ActivationService against the refusing licence server started by
 * LicenseServer.Program.Start, which each test reaches through the LICENSE_SERVER_URL environment
 * variable. The constructor sets that variable and Dispose clears it. xunit builds a new instance
 * for each test, so each test gets its own listener on its own port. The tests check only the
 * results and messages the service returns.
 */
using System.Net;
using System.Net.Sockets;
using QuaroRia.Services;
using Xunit;

namespace QuaroRia.Tests;

/// <summary>
/// Runs against the licence server stand-in, which refuses every request, on a free loopback port.
/// </summary>
public sealed class ActivationServiceTests : IDisposable
{
    private readonly HttpListener _server;

    public ActivationServiceTests()
    {
        string url = FreeLoopbackUrl();
        _server = LicenseServer.Program.Start(url);
        // The variable must be set before any ActivationService is built; the third test shows
        // that construction throws when it is missing.
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", url);
    }

    public void Dispose()
    {
        _server.Close();
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", null);
    }

    [Fact]
    public async Task StartupWithNoLicenseFallsBackToATrialThatTheServerRefuses()
    {
        using var service = new ActivationService();
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", service.MachineIdDisplay);

        ActivationResult result = await service.ValidateExistingLicenseAsync();
        Assert.Equal(new ActivationResult(false, "No license is activated on this PC."), result);
        result = await service.StartTrialAsync();
        Assert.Equal(new ActivationResult(false, "The license server refused the trial request."), result);
        Assert.Null(service.CurrentEntitlement);
    }

    [Fact]
    public async Task ActivationIsRefusedAndBlankCodesOrNoLicenseFailWithoutTheServer()
    {
        using var service = new ActivationService();

        Assert.Equal("The license server refused the activate request.", (await service.ActivateAsync(" ABCD-1234 ")).Message);
        Assert.Equal(new ActivationResult(false, "Enter an activation code."), await service.ActivateAsync("  "));
        Assert.Equal(new ActivationResult(false, "No license is activated on this PC."), await service.DeactivateAsync());
        Assert.Null(service.CurrentEntitlement);
    }

    [Fact]
    public async Task MissingSettingThrowsAndUnreachableServerFails()
    {
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", null);
        Assert.Throws<InvalidOperationException>(() => new ActivationService());

        // This port was freed by the probe and nothing listens on it, so the trial request fails
        // to connect instead of getting a 403.
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", FreeLoopbackUrl());
        using var service = new ActivationService();
        ActivationResult result = await service.StartTrialAsync();
        Assert.False(result.Success);
        Assert.StartsWith("The license server could not be reached", result.Message);
    }

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port, and stopping the probe releases that
    /// port for the caller to reuse.
    /// </summary>
    private static string FreeLoopbackUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }
}
