using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using ScreenAssist.Services;

namespace ScreenAssist.Tests;

/// <summary>
/// Starts two stand-in backends in this process on free loopback ports: one that this client's
/// version satisfies and one that requires 2.0.0. It also puts a fake default browser (xdg-open)
/// first on PATH that writes the address it is asked to open into a file.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    private WebApplication _current = null!, _outdated = null!;
    private readonly string _browserDir = Directory.CreateTempSubdirectory().FullName;

    public string CurrentUrl => _current.Urls.First();
    public string OutdatedUrl => _outdated.Urls.First();
    public string OpenedUrlFile => Path.Combine(_browserDir, "opened");

    public async Task InitializeAsync()
    {
        _current = await StartAsync();
        _outdated = await StartAsync("--MinimumVersion", "2.0.0", "--LatestVersion", "2.1.0", "--DownloadUrl", "https://example.com/get");
        var browser = Path.Combine(_browserDir, "xdg-open");
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/opened\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _browserDir + ":" + Environment.GetEnvironmentVariable("PATH"));
        Use(CurrentUrl);
    }

    private static async Task<WebApplication> StartAsync(params string[] settings)
    {
        var app = StandInBackend.Build(["--urls", "http://127.0.0.1:0", .. settings]);
        await app.StartAsync();
        return app;
    }

    /// <summary>Points BackendOptions, and so every client call, at the given backend.</summary>
    public static void Use(string url) => Environment.SetEnvironmentVariable("SCREENASSIST_API_URL", url);

    /// <summary>Signs up a new account through AuthSessionService, which makes it Current.</summary>
    public static async Task<string> SignUpAsync()
    {
        var email = $"user{Guid.NewGuid():N}@example.com";
        await AuthSessionService.CreateAccountAsync(email, "secret-password");
        return email;
    }

    public async Task DisposeAsync()
    {
        await _current.DisposeAsync();
        await _outdated.DisposeAsync();
        Directory.Delete(_browserDir, true);
    }
}

[CollectionDefinition(nameof(StandIn))]
public sealed class StandInCollection : ICollectionFixture<StandIn>;
