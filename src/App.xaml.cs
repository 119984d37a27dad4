/*
 * The start: warms the backend, lets the version check block an outdated client with
 * UpdateRequiredWindow, and otherwise shows LoginWindow as a dialog. The window a signed-in user
 * reaches next is not part of this code, so once either window has closed the application shuts
 * down; no process is left running without a window.
 */
using System.Windows;
using ScreenAssist.Services;

namespace ScreenAssist;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ScreenAssistApiClient.Prewarm();

        // A null answer means the check could not run, and that blocks nobody.
        var version = await AppVersionCheck.CheckAsync();
        if (version?.UpdateRequired == true)
        {
            new UpdateRequiredWindow(version).ShowDialog();
        }
        else
        {
            new LoginWindow().ShowDialog();
        }

        Shutdown();
    }
}
