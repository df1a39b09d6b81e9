/*
 * A bindable row for one queued audio file. The identity fields (path, size, duration, timestamp,
 * hash) are required and set once through init. Status, Progress and Detail can change during a
 * run and raise change notifications. The display strings are computed from those values on each
 * read.
 */
using CosmicTranscriber.Utilities;

namespace CosmicTranscriber.Models;

public sealed class AudioJobItem : ObservableObject
{
    private AudioJobStatus _status = AudioJobStatus.Ready;
    private double _progress;
    private string _detail = "Ready";

    public required string SourcePath { get; init; }
    public required string FileName { get; init; }
    public required long SizeBytes { get; init; }
    public required TimeSpan Duration { get; init; }
    public required DateTime LastWriteTimeUtc { get; init; }
    public required string SourceSha256 { get; init; }
    public string SizeText => Formatters.FileSize(SizeBytes);
    public string DurationText => Formatters.Duration(Duration);
    public string MetadataText => DurationText + "  •  " + SizeText;

    public AudioJobStatus Status
    {
        get => _status;
        set
        {
            // StatusText has no backing field of its own, so its change is raised only when
            // SetProperty reports that Status actually changed.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>
    /// Each listed status maps to a fixed label. Any enum value not listed falls back to its
    /// upper-cased name.
    /// </summary>
    public string StatusText => Status switch
    {
        AudioJobStatus.Ready => "READY",
        AudioJobStatus.Preparing => "PREPARING",
        AudioJobStatus.Transcribing => "TRANSCRIBING",
        AudioJobStatus.Completed => "COMPLETED",
        AudioJobStatus.Failed => "FAILED",
        AudioJobStatus.Cancelled => "CANCELLED",
        AudioJobStatus.Skipped => "SKIPPED",
        _ => Status.ToString().ToUpperInvariant()
    };

    public double Progress
    {
        get => _progress;
        // The value is clamped before it is stored, so 120 becomes 100 and -5 becomes 0.
        set => SetProperty(ref _progress, Math.Clamp(value, 0, 100));
    }

    public string Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }
}
