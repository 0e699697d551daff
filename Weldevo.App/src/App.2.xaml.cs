using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Weldevo.App;
using Weldevo.Core.Pipeline;
using Weldevo.Windows;
using Application = System.Windows.Application;

namespace Weldevo.App;

/// <summary>Owns the process: tray, model downloads, the hotkeys, and working out
/// which model each key gets. The pipeline itself, push-to-talk and audio checks are
/// Core.</summary>
public partial class App : Application
{
    // Stops the hotkeys and windows first, then gives each background stage a bounded
    // wait; a server that does not stop in time is ended by the job object.
    async Task ExitAsync()
    {
        _hotkeys?.Dispose();
        _hotkeys = null;
        _settingsWindow?.Close();
        _welcomeWindow?.Close();
        _versionWindow?.Close();
        _downloads?.Pause();
        try
        {
            TimeSpan limit = TimeSpan.FromSeconds(8);
            if (_prep != null)
                await _prep.StopAsync().WaitAsync(limit);
            if (_controller != null)
                await _controller.ShutdownAsync().WaitAsync(limit);
            if (_resident != null)
                await _resident.DisposeAsync().AsTask().WaitAsync(limit);
        }
        catch (TimeoutException)
        {
            Log("exit: shutdown timed out (the job object ends llama-server)");
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _hotkeys?.Dispose();
        _tray?.Dispose();
        _clipboard?.Dispose();
        _vad?.Dispose();
        _showSettings?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }

    void Log(string message)
    {
        lock (_logLock)
        {
            try
            {
                File.AppendAllText(_paths.AppLog,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch (IOException) { }
        }
    }
}
