/*
 * Keeps user preferences in an immutable record and reads and writes it as indented JSON in the
 * user's local application data folder. Load never throws: a missing file, an unreadable file,
 * malformed JSON or a JSON null all yield a fresh record with the initializer defaults. Save
 * creates the folder first and traces failures without rethrowing, so callers cannot tell whether
 * the write succeeded. Properties are init-only, so changing a setting means building a copy, for
 * example with a with expression, and passing it to Save.
 */
using System.IO;
using System.Text.Json;
using System.Diagnostics;

namespace ScreenAssist.Services;

/// <summary>
/// User preferences that persist across launches.
/// </summary>
internal sealed record AppSettings
{
    /// <summary>
    /// Empty by default; the store never checks that the path exists.
    /// </summary>
    public string SpeechModelPath { get; init; } = string.Empty;

    /// <summary>Windows audio-input device (microphone) index.</summary>
    public int AudioSourceIndex { get; init; }

    /// <summary>Also capture system output (loopback) alongside the mic.</summary>
    public bool CaptureSystemAudio { get; init; }

    /// <summary>
    /// When true (default) the app window is hidden from screen capture. Turn off to
    /// allow the window to be shared/recorded intentionally.
    /// </summary>
    public bool HideFromCapture { get; init; } = true;

    /// <summary>
    /// Window opacity; <c>1.0</c> (default) is fully opaque.
    /// </summary>
    public double WindowOpacity { get; init; } = 1.0;

    /// <summary>
    /// Index of the user's chosen accent colour.
    /// <c>-1</c> = theme default (no override).
    /// </summary>
    public int FontColorIndex { get; init; } = -1;

    /// <summary>
    /// Opt-in near-black theme. Off by default.
    /// </summary>
    public bool HardBlackTheme { get; init; }

    /// <summary>
    /// Font size, in points, of the response view. Defaults to 13pt.
    /// </summary>
    public double ResponseFontSize { get; init; } = 13;

    /// <summary>
    /// Free-text of the job/role description the user pastes from their posting.
    /// </summary>
    public string JobDescription { get; init; } = string.Empty;

    /// <summary>
    /// The target role this conversation is for.
    /// </summary>
    public string TargetRole { get; init; } = string.Empty;

    /// <summary>
    /// Text extracted from the user's resume. Empty = no resume on file.
    /// </summary>
    public string ResumeText { get; init; } = string.Empty;

    /// <summary>
    /// Master switch for job-context use. On by default.
    /// </summary>
    public bool UseJobContext { get; init; } = true;

    /// <summary>
    /// Global UI-scale multiplier applied to the app window,
    /// e.g. <c>1.0</c> = 100%.
    /// </summary>
    public double AppScale { get; init; } = 1.0;

    /// <summary>
    /// Whether the user has seen the first-run onboarding guide.
    /// </summary>
    public bool HasSeenOnboarding { get; init; }
}

/// <summary>Loads/saves <see cref="AppSettings"/> to %LOCALAPPDATA%\ScreenAssist\settings.json.</summary>
internal static class AppSettingsStore
{
    /// <summary>
    /// Resolved once per process, so every Load and Save uses the same file.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ScreenAssist", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(SettingsPath);
            // Properties absent from the JSON keep their initializer defaults; for example, a file
            // without HideFromCapture loads with it true. A literal null deserializes to null and
            // is replaced by a default record.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists, and the settings path
            // always has a parent folder to return.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[AppSettingsStore] Failed to save settings: {ex.Message}");
        }
    }
}
