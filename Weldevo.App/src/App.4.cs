/*
 * Keeps each window single: a field holds the open instance, a repeat request restores it from
 * minimized and activates it instead of building another, and the Closed handler clears the field
 * so the next request creates a fresh one. OpenMain shows the welcome window until WelcomeDone is
 * set, then the settings. NoteVersion stores the running version once per change.
 */
using System.Windows;
using Weldevo.App;

namespace Weldevo.App;

partial class App
{
    void OpenMain()
    {
        if (_settings.WelcomeDone) OpenSettings();
        else OpenWelcome();
    }

    void OpenWelcome(int page = 0)
    {
        if (_welcomeWindow is { } open)
        {
            if (open.WindowState == WindowState.Minimized)
                open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        _welcomeWindow = new WelcomeWindow(this, _downloads!, _controller, _prep, page);
        _welcomeWindow.Closed += (_, _) =>
        {
            // Without this reset, the next OpenWelcome would activate a window that is already
            // closed.
            _welcomeWindow = null;
            // Closing mid download is the user moving on, not quitting: say so.
            if (_downloads?.State == DownloadState.Downloading && !_downloads.AllReady)
                _tray?.Notify(new Ui.Notice(Ui.Text("DlNoticeBackground"),
                    Ui.Text("DlNoticeBackgroundBody"), false));
        };
        _welcomeWindow.Show();
        _welcomeWindow.Activate();
    }

    void OpenSettings()
    {
        if (_settingsWindow is { } existing)
        {
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow(this);
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    void NoteVersion()
    {
        // ToString(3) keeps three parts, for example 1.4.2, so builds differing only in revision
        // count as the same version.
        string version = typeof(App).Assembly.GetName().Version!.ToString(3);
        if (_settings.LastSeenVersion == version) return;
        _tellUpgrade = _settings.WelcomeDone;   // an upgrade, not a first launch
        _settings.LastSeenVersion = version;
        _settings.Save(_paths.SettingsFile);
    }

    public void OpenVersionHistory()
    {
        if (_versionWindow is { } open)
        {
            if (open.WindowState == WindowState.Minimized)
                open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        // This save callback writes the file directly, without the failure logging that
        // ISettingsHost.Save adds.
        _versionWindow = new VersionWindow(_settings, () => _settings.Save(_paths.SettingsFile),
            Log);
        _versionWindow.Closed += (_, _) => _versionWindow = null;
        _versionWindow.Show();
        _versionWindow.Activate();
    }
}
