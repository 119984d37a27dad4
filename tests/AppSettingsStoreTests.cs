/*
 * Checks that settings survive a save and load, and that a missing, broken or partial settings
 * file loads as defaults. The static constructor points XDG_DATA_HOME at a fresh temporary folder
 * before any test runs. SettingsFile is where the tests expect the store to write inside that
 * folder, so they can delete or overwrite it directly.
 */
using ScreenAssist.Services;

namespace ScreenAssist.Tests;

public sealed class AppSettingsStoreTests
{
    private static readonly string SettingsFile;

    /// <summary>Keeps the store's file out of the user's own folder; it resolves its path once.</summary>
    static AppSettingsStoreTests()
    {
        var dataHome = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        SettingsFile = Path.Combine(dataHome, "ScreenAssist", "settings.json");
        // File.WriteAllText does not create folders, so without this the second test would fail
        // whenever it runs before any Save.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
    }

    [Fact]
    public void Save_ThenLoad_KeepsEverySetting()
    {
        var stored = new AppSettings { ResumeText = "Ten years of C#", AppScale = 1.25, HasSeenOnboarding = true, UseJobContext = false };
        AppSettingsStore.Save(stored);

        // LoginWindow's save: only opacity and theme change.
        AppSettingsStore.Save(AppSettingsStore.Load() with { WindowOpacity = 0.5, HardBlackTheme = true });

        // Record equality compares every property, so a setting that Save or Load drops fails
        // here. The expected value keeps the first save's resume, scale, onboarding and
        // job-context values.
        Assert.Equal(stored with { WindowOpacity = 0.5, HardBlackTheme = true }, AppSettingsStore.Load());
    }

    [Fact]
    public void Load_GivesDefaultsForAMissingOrUnreadableFile()
    {
        File.Delete(SettingsFile);
        Assert.Equal(new AppSettings(), AppSettingsStore.Load());

        // "null" is valid JSON but holds no object; it must give defaults just like text that does
        // not parse.
        foreach (var content in new[] { "{ not json", "null" })
        {
            File.WriteAllText(SettingsFile, content);
            Assert.Equal(new AppSettings(), AppSettingsStore.Load());
        }

        File.WriteAllText(SettingsFile, """{ "TargetRole": "SRE" }""");
        var partial = AppSettingsStore.Load();
        Assert.Equal("SRE", partial.TargetRole);
        // A property missing from the file keeps its default, which for HideFromCapture is true.
        Assert.True(partial.HideFromCapture);
    }
}
