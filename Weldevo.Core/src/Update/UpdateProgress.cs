namespace Weldevo.Core.Update;

/// <summary>How much of it has come.</summary>
public sealed record UpdateProgress(long Done, long Total);

/// <summary>A download of an update that could not be completed.</summary>
public sealed class UpdateDownloadException(string message, Exception? inner = null) : Exception(message, inner);
