using System.Windows;
using Weldevo.App;
using Weldevo.Core.Models;

namespace Weldevo.App;

public partial class App
{
    ModelDownloadService CreateDownloads(ModelStore models, TrayIcon tray)
    {
        var downloads = new ModelDownloadService(models, _settings, ((ISettingsHost)this).Save, Log, Dispatcher);
        // Tray notices for the download's milestones. Recognition is announced as
        // soon as it works, while the cleanup model is still on its way.
        bool Quiet() => _welcomeWindow is { IsActive: true };   // it explains it onscreen
        downloads.AsrBecameReady += () =>
        {
            if (!Quiet() && !downloads.AllReady)
                tray.Notify(new Ui.Notice(Ui.Text("DlAsrDone"), Ui.Text("DlNoticeAsrBody"), false));
        };
        downloads.Completed += () =>
        {
            if (!Quiet())
                tray.Notify(new Ui.Notice(Ui.Text("DlNoticeDone"), Ui.Text("DlNoticeDoneBody"), false));
        };
        downloads.FailedEvent += () =>
        {
            if (!Quiet())
                tray.Notify(new Ui.Notice(
                    Ui.Text("DlFailed", downloads.Error ?? ""),
                    Ui.Text("DlNoticeFailedBody"), true));
        };
        return downloads;
    }
}
