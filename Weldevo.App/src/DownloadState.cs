namespace Weldevo.App;

/// <summary>States of the model download.</summary>
public enum DownloadState
{
    Idle,
    Downloading,
    Paused,
    Failed,
    Done,
}
