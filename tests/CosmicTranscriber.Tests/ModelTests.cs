using System.ComponentModel;
using CosmicTranscriber.Models;

namespace CosmicTranscriber.Tests;

public sealed class ModelTests
{
    [Fact]
    public void AudioJobItem_shows_status_progress_size_and_duration_and_notifies_changes()
    {
        var item = new AudioJobItem
        {
            SourcePath = "/audio/a.wav",
            FileName = "a.wav",
            SizeBytes = 20 * 1024 * 1024 + 512 * 1024,
            Duration = new TimeSpan(1, 2, 3),
            LastWriteTimeUtc = DateTime.UnixEpoch,
            SourceSha256 = "00"
        };
        var changed = new List<string?>();
        item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        item.Status = AudioJobStatus.Transcribing;
        // The same status again raises nothing.
        item.Status = AudioJobStatus.Transcribing;
        item.Progress = 120;

        // A change of Status also raises StatusText. The out-of-range Progress of 120 is clamped
        // to 100 and raises once.
        Assert.Equal(["Status", "StatusText", "Progress"], changed);
        Assert.Equal("TRANSCRIBING", item.StatusText);
        Assert.Equal(100, item.Progress);
        item.Progress = -5;
        Assert.Equal(0, item.Progress);
        Assert.Equal("Ready", item.Detail);
        Assert.Equal("1:02:03  •  20.5 MB", item.MetadataText);
    }

    [Fact]
    public void Catalog_ignores_case_and_prices_unknown_models_at_the_highest_rate()
    {
        // Model names are matched without regard to case.
        Assert.True(TranscriptionModelCatalog.SupportsFileUploads("GPT-4o-Mini-Transcribe"));
        Assert.False(TranscriptionModelCatalog.SupportsFileUploads("whisper-1"));
        Assert.True(TranscriptionModelCatalog.SupportsSpeakerDiarization("GPT-4O-TRANSCRIBE-DIARIZE"));
        Assert.False(TranscriptionModelCatalog.SupportsPreviousContext("gpt-4o-transcribe-diarize"));
        Assert.True(TranscriptionModelCatalog.SupportsKeywordHints("GPT-TRANSCRIBE"));
        Assert.False(TranscriptionModelCatalog.UsesPluralLanguageHints("gpt-4o-transcribe"));
        Assert.Equal(0.0045, TranscriptionModelCatalog.DefaultPricePerMinute("GPT-TRANSCRIBE"));
        Assert.Equal(0.0030, TranscriptionModelCatalog.DefaultPricePerMinute("gpt-4o-mini-transcribe"));
        // 0.0060 is the highest of the rates asserted here.
        Assert.Equal(0.0060, TranscriptionModelCatalog.DefaultPricePerMinute("whisper-1"));
        // A new settings object starts at the gpt-transcribe default price.
        Assert.Equal(0.0045, new AppSettings().CustomPricePerMinute);
    }
}
