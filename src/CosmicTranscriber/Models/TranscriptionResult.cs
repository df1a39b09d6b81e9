/*
 * Records that carry transcription output: a raw service result, per-chunk transcripts that may be
 * reused from a checkpoint, and the assembled per-file result, plus a progress report and an
 * init-only request holding key, model, prompt and chunking limits.
 */
namespace CosmicTranscriber.Models;

public sealed record SpeakerSegment(string Speaker, TimeSpan Start, TimeSpan End, string Text);

public sealed record OpenAiTranscriptionResult(string Text, IReadOnlyList<SpeakerSegment>? SpeakerSegments = null);

public sealed record ChunkTranscript(int Index, TimeSpan Start, TimeSpan End, string Text, bool ReusedFromCheckpoint)
{
    public IReadOnlyList<SpeakerSegment>? SpeakerSegments { get; init; }
}

public sealed record FileTranscriptionResult(
    string SourcePath,
    string SourceName,
    TimeSpan Duration,
    IReadOnlyList<ChunkTranscript> Chunks)
{
    /// <summary>
    /// Set when the record is created: true if any chunk has at least one speaker segment. A null
    /// list counts as none, because null &gt; 0 is false.
    /// </summary>
    public bool HasSpeakerDiarization { get; init; } = Chunks.Any(chunk => chunk.SpeakerSegments?.Count > 0);
}

public sealed record CoordinatorProgress(
    string Stage,
    string Message,
    double Fraction = 0,
    int CurrentChunk = 0,
    int TotalChunks = 0);

public sealed class TranscriptionRequest
{
    public required string ApiKey { get; init; }
    public required string Model { get; init; }
    public required string Prompt { get; init; }
    public string? Language { get; init; }
    public string? Keywords { get; init; }
    public int ChunkMegabytes { get; init; } = 20;
    public int MaximumChunkMinutes { get; init; } = 24;
    public int RetryCount { get; init; } = 5;
    public bool UsePreviousContext { get; init; }
}
