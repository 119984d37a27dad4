/*
 * Where the backend lives and the key the app presents to it. Both are read from the environment
 * on every use, so a run is pointed at a backend (the stand-in in stubs/, say) by setting
 * SCREENASSIST_API_URL; unset, the app looks for one on this machine.
 */
namespace ScreenAssist.Services;

internal static class BackendOptions
{
    public static string ApiBaseUrl =>
        Environment.GetEnvironmentVariable("SCREENASSIST_API_URL") ?? "http://localhost:5080";

    /// <summary>Sent as X-App-Key on every request.</summary>
    public static string AppKey =>
        Environment.GetEnvironmentVariable("SCREENASSIST_APP_KEY") ?? "screenassist-desktop";
}
