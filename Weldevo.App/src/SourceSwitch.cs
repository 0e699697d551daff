/*
 * Words the message for a download switching sources, naming both sources.
 */
using Weldevo.Core.Models;

namespace Weldevo.App;

public sealed record SourceSwitch(DownloadSource To, DownloadSource From, bool WrongFile)
{
    public string Text => Ui.Text(WrongFile ? "DlSwitchedWrongFile" : "DlSwitched", To.Name, From.Name);
}
