/*
 * Checks AppVersionCheck against a backend that accepts this client and one that marks it
 * outdated, and against a port with nothing listening. The tests are in the StandIn collection, so
 * xUnit never runs them in parallel with other tests of that collection that switch the URL.
 */
using System.Net;
using System.Net.Sockets;
using ScreenAssist.Services;

namespace ScreenAssist.Tests;

[Collection(nameof(StandIn))]
public sealed class AppVersionCheckTests(StandIn backend)
{
    [Fact]
    public async Task CheckAsync_ReportsWhetherThisVersionIsBelowTheMinimum()
    {
        StandIn.Use(backend.CurrentUrl);
        var current = await AppVersionCheck.CheckAsync();
        Assert.False(current!.UpdateRequired);

        StandIn.Use(backend.OutdatedUrl);
        var outdated = await AppVersionCheck.CheckAsync();
        // Positional record equality, so every field of the version answer is checked, including
        // updateRequired.
        Assert.Equal(new AppVersionInfo("2.1.0", "2.0.0", "https://example.com/get", "Version 2.1.0 is available.", true), outdated);
    }

    [Fact]
    public async Task CheckAsync_IsNullWhenTheBackendIsDown()
    {
        // Port 0 makes the OS pick a free port; stopping the listener straight away leaves that
        // port closed, so the request is refused instead of answered.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        StandIn.Use($"http://127.0.0.1:{closedPort}");

        Assert.Null(await AppVersionCheck.CheckAsync());
    }
}
