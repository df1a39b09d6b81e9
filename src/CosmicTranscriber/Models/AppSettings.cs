/*
 * A plain settings object holding the app's transcription and export options, each with a starting
 * default. The Model and CustomPricePerMinute defaults both come from TranscriptionModelCatalog,
 * so the starting price follows whatever DefaultFileModel is.
 */
using CosmicTranscriber.Utilities;

namespace CosmicTranscriber.Models;

public sealed class AppSettings
{
    public const string DefaultPrompt =
        "Transcribe faithfully and completely. Do not summarize, omit, paraphrase, or add " +
        "commentary. Preserve sentence order and meaning. Add sensible punctuation and " +
        "paragraph breaks. Spell names and technical terms carefully.";

    /// <summary>
    /// Left at 0 unless set. Like RetryCount, MergeFiles and RememberKeySecurely, it has no
    /// initializer.
    /// </summary>
    public int SettingsSchemaVersion { get; set; }
    public string OutputDirectory { get; set; } = string.Empty;
    public string Model { get; set; } = TranscriptionModelCatalog.DefaultFileModel;
    public string Language { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string Prompt { get; set; } = DefaultPrompt;
    public int ChunkMegabytes { get; set; } = 20;
    public int MaximumChunkMinutes { get; set; } = 5;
    public int RetryCount { get; set; }
    public bool UsePreviousContext { get; set; } = true;
    public bool IncludeTimestamps { get; set; } = true;
    public bool ExportText { get; set; } = true;
    public bool ExportMarkdown { get; set; } = true;
    public bool MergeFiles { get; set; }
    public bool ContinueOnError { get; set; } = true;
    public string CombinedTitle { get; set; } = "Combined Transcript";
    public string Theme { get; set; } = "Cosmic Night";
    /// <summary>
    /// This is the catalog's per-minute price for DefaultFileModel, which is 0.0045. It is not
    /// recalculated later if Model is changed.
    /// </summary>
    public double CustomPricePerMinute { get; set; } = TranscriptionModelCatalog.DefaultPricePerMinute(
        TranscriptionModelCatalog.DefaultFileModel);
    public bool RememberKeySecurely { get; set; }
}
