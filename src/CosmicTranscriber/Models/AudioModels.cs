/*
 * Immutable records for a source audio file's measured metadata and for one audio chunk, which may
 * be the original file itself.
 */
namespace CosmicTranscriber.Models;

public sealed record AudioFileMetadata(TimeSpan Duration, long SizeBytes, DateTime LastWriteTimeUtc, string Sha256);

public sealed record AudioChunk(
    int Index,
    string Path,
    TimeSpan Start,
    TimeSpan Duration,
    TimeSpan PrerollDuration,
    long SizeBytes,
    bool IsOriginalFile);
