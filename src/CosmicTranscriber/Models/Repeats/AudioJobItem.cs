/*
 * A bindable entry for one source audio file. Its identity and metadata are set once at creation.
 * Status, progress and detail change as the job runs and notify listeners through
 * ObservableObject. The display strings are rebuilt from the fixed fields on each read.
 */
using CosmicTranscriber.Utilities;

namespace CosmicTranscriber.Models;

public sealed class AudioJobItem : ObservableObject
{
    public required string SourcePath { get; init; }
    public required string FileName { get; init; }
    public required long SizeBytes { get; init; }
    public required TimeSpan Duration { get; init; }
    public required DateTime LastWriteTimeUtc { get; init; }
    public required string SourceSha256 { get; init; }
    /// <summary>
    /// Converts bytes to mebibytes with two decimals, for example 1,572,864 bytes gives "1.50 MB".
    /// </summary>
    public string SizeText => $"{SizeBytes / 1024.0 / 1024.0:F2} MB";
    /// <summary>
    /// The hh specifier shows only the hours component (0–23), not total hours.
    /// </summary>
    public string DurationText => Duration.ToString(@"hh\:mm\:ss");

    public string MetadataText => $"{DurationText}   •   {SizeText}";

    private AudioJobStatus _status = AudioJobStatus.Ready;
    /// <summary>
    /// StatusText is computed from Status, so a second change notice is raised, but only when
    /// SetProperty reports an actual change.
    /// </summary>
    public AudioJobStatus Status { get => _status; set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(StatusText)); } }
    public string StatusText => Status switch
    {
        AudioJobStatus.Ready => "Ready",
        AudioJobStatus.Preparing => "Preparing",
        AudioJobStatus.Transcribing => "Transcribing",
        AudioJobStatus.Completed => "Completed",
        AudioJobStatus.Failed => "Failed",
        AudioJobStatus.Cancelled => "Cancelled",
        AudioJobStatus.Skipped => "Skipped",
        _ => Status.ToString()
    };

    private double _progress;
    public double Progress { get => _progress; set => SetProperty(ref _progress, value); }
    private string _detail = string.Empty;
    public string Detail { get => _detail; set => SetProperty(ref _detail, value); }
}
