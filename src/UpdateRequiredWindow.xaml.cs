/*
 * Blocks an outdated client with a notice built from the AppVersionInfo that the version check
 * returned. The constructor fills in the message from the required and running versions, shows
 * release notes only when there are some, and keeps the download URL for the Download button. Both
 * buttons end the application, so the notice leads only to the download page or to exit.
 */
using System.Diagnostics;
using System.Windows;
using ScreenAssist.Services;

namespace ScreenAssist;

/// <summary>
/// Notice shown when the server has flagged the installed version as below the
/// required minimum. Exposes only a Download button and an Exit button.
/// </summary>
public partial class UpdateRequiredWindow : Window
{
    private readonly string _downloadUrl;

    internal UpdateRequiredWindow(AppVersionInfo info)
    {
        InitializeComponent();

        _downloadUrl = info.DownloadUrl;

        MessageText.Text =
            $"Version {info.MinimumVersion} or later is required to continue using Torvezo AI " +
            $"(you're on {AppVersionCheck.CurrentVersion}). Please download and install the update.";

        // Whitespace-only notes count as none, so the notes block stays collapsed, as the markup
        // declares it.
        if (!string.IsNullOrWhiteSpace(info.ReleaseNotes))
        {
            ReleaseNotesText.Text = info.ReleaseNotes;
            ReleaseNotesText.Visibility = Visibility.Visible;
        }

        // Keep this window out of screen capture.
        SourceInitialized += (_, _) => CapturePrivacy.SetExcluded(this, true);
    }

    /// <summary>
    /// Opens the download URL in the default browser, then exits so the user is
    /// forced onto the installer rather than back into the old version.
    /// </summary>
    private void Download_Click(object sender, RoutedEventArgs e)
    {
        // Only an absolute http or https URL is handed to the shell; an empty or other value opens
        // nothing but still reaches the shutdown below.
        if (Uri.TryCreate(_downloadUrl, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure to launch is only traced, so the application still shuts down.
                Trace.WriteLine($"[UpdateRequiredWindow] Failed to open download URL: {ex.Message}");
            }
        }

        Application.Current.Shutdown();
    }

    /// <summary>Closes the app — used when the user declines the required update.</summary>
    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }
}
