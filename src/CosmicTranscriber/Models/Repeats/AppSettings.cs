/*
 * Mutable settings object whose property initializers supply the defaults for model, language,
 * prompt, chunking limits, retries, export choices and theme.
 */
using System.Text.Json.Serialization;

namespace CosmicTranscriber.Models;

public sealed class AppSettings
{
    public const string DefaultPrompt = "Transcribe faithfully and completely. Do not summarize, omit, paraphrase, or add commentary. Preserve sentence order and meaning. Add sensible punctuation and paragraph breaks. Spell names and technical terms carefully.";

    public string OutputDirectory { get; set; } = string.Empty;
    public int SettingsSchemaVersion { get; set; } = 2;
    /// <summary>
    /// Takes its default from the model catalog, so changing the catalog default changes new
    /// settings too.
    /// </summary>
    public string Model { get; set; } = TranscriptionModelCatalog.DefaultFileModel;
    public string Language { get; set; } = "en";
    public string Keywords { get; set; } = string.Empty;
    public string Prompt { get; set; } = DefaultPrompt;
    /// <summary>
    /// Defaults of 20 MB and 24 minutes match the TranscriptionRequest defaults, as does the retry
    /// count of 5.
    /// </summary>
    public int ChunkMegabytes { get; set; } = 20;
    public int MaximumChunkMinutes { get; set; } = 24;
    public int RetryCount { get; set; } = 5;
    public bool UsePreviousContext { get; set; }
    public bool IncludeTimestamps { get; set; } = true;
    public bool ExportText { get; set; } = true;
    public bool ExportMarkdown { get; set; } = true;
    public bool MergeFiles { get; set; } = true;
    public bool ContinueOnError { get; set; } = true;
    public string CombinedTitle { get; set; } = string.Empty;
    public string Theme { get; set; } = "Light";
    public bool RememberKeySecurely { get; set; }
    /// <summary>
    /// Zero unless the user sets a rate; the catalog holds the per-model default rates.
    /// </summary>
    public double CustomPricePerMinute { get; set; }
}
