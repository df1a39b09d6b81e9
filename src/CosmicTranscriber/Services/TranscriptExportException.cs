namespace CosmicTranscriber.Services;

/// <summary>
/// Thrown for an export over the size limit, and wraps any failure while writing, with the cause as
/// the inner exception.
/// </summary>
public sealed class TranscriptExportException : Exception
{
    public TranscriptExportException(string message)
        : base(message)
    {
    }

    public TranscriptExportException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
