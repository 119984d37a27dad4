/*
 * Asks the backend whether the running client version is still allowed and turns the JSON reply
 * into an AppVersionInfo record. CheckAsync sends the running version and an app key as headers
 * and returns null on any failure, so callers treat null as no decision. UpdateRequired is taken
 * from the server's reply, not from a local comparison. IsNewerThanCurrent compares a version
 * string with the running one locally.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace ScreenAssist.Services;

/// <summary>
/// Response from the backend's <c>GET /api/app/version</c> endpoint — describes the
/// newest published client version plus the minimum version still allowed to run.
/// </summary>
/// <param name="LatestVersion">The newest released client version, e.g. "1.2.1".</param>
/// <param name="MinimumVersion">The oldest client version still permitted to run.</param>
/// <param name="DownloadUrl">URL of the latest installer / release page.</param>
/// <param name="ReleaseNotes">Human-readable release notes (plain text).</param>
/// <param name="UpdateRequired">True when <paramref name="MinimumVersion"/> &gt; the running client version.</param>
internal sealed record AppVersionInfo(
    string LatestVersion,
    string MinimumVersion,
    string DownloadUrl,
    string ReleaseNotes,
    bool UpdateRequired);

internal static class AppVersionCheck
{
    /// <summary>The running client's version — baked in at build time as AssemblyVersion.</summary>
    public static string CurrentVersion =>
        typeof(AppVersionCheck).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// One client is shared for the whole process; a server that stalls past 10 seconds raises an
    /// exception, which the catch turns into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Asks the backend for version info. Returns <c>null</c> on any failure —
    /// offline, server down, malformed response — so a check that couldn't run
    /// simply doesn't block the user.
    /// </summary>
    public static async Task<AppVersionInfo?> CheckAsync(CancellationToken token = default)
    {
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get, $"{BackendOptions.ApiBaseUrl.TrimEnd('/')}/api/app/version");
            request.Headers.Add("X-App-Key", BackendOptions.AppKey);
            request.Headers.Add("X-Client-Version", CurrentVersion);

            using var response = await Http.SendAsync(request, token);
            // Any non-success status, such as 404 or 500, returns null without reading the body.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            var root = doc.RootElement;

            // GetProperty throws on a missing field, and GetBoolean or GetString throw on a wrong
            // JSON type, so these cases end in the catch; a JSON null string becomes an empty
            // string.
            return new AppVersionInfo(
                LatestVersion: root.GetProperty("latestVersion").GetString() ?? "",
                MinimumVersion: root.GetProperty("minimumVersion").GetString() ?? "",
                DownloadUrl: root.GetProperty("downloadUrl").GetString() ?? "",
                ReleaseNotes: root.GetProperty("releaseNotes").GetString() ?? "",
                UpdateRequired: root.GetProperty("updateRequired").GetBoolean());
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[AppVersionCheck] Version check failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// True only when <paramref name="version"/> is strictly newer than the
    /// running client.
    /// </summary>
    public static bool IsNewerThanCurrent(string version)
    {
        // Both strings must parse as Version, otherwise the result is false; for example, "1.3"
        // against a running 1.2.1 gives true, while "v1.3" gives false.
        return Version.TryParse(version, out var latest)
               && Version.TryParse(CurrentVersion, out var current)
               && latest > current;
    }
}
