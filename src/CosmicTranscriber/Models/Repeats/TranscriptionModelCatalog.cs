/*
 * Central list of the model names accepted for file uploads, with per-model feature checks and
 * default per-minute prices. Every check compares names ordinally and case-sensitively, so callers
 * must pass the exact constant strings.
 */
namespace CosmicTranscriber.Models;

public static class TranscriptionModelCatalog
{
    public const string DefaultFileModel = "gpt-transcribe";
    public const string Gpt4oModel = "gpt-4o-transcribe";
    public const string DiarizeModel = "gpt-4o-transcribe-diarize";
    public const string Gpt4oMiniModel = "gpt-4o-mini-transcribe";

    public static IReadOnlyList<string> FileModels { get; } = [DefaultFileModel, Gpt4oModel, DiarizeModel, Gpt4oMiniModel];

    public static bool SupportsFileUploads(string model) => FileModels.Contains(model, StringComparer.Ordinal);
    /// <summary>
    /// True for every name except the mini model, including unknown names.
    /// </summary>
    public static bool UsesPluralLanguageHints(string model) => !string.Equals(model, Gpt4oMiniModel, StringComparison.Ordinal);
    public static bool SupportsKeywordHints(string model) => string.Equals(model, Gpt4oMiniModel, StringComparison.Ordinal);
    /// <summary>
    /// Excludes the diarize model, as does the previous-context check below.
    /// </summary>
    public static bool SupportsPrompt(string model) => string.Equals(model, DefaultFileModel, StringComparison.Ordinal)
        || string.Equals(model, Gpt4oModel, StringComparison.Ordinal)
        || string.Equals(model, Gpt4oMiniModel, StringComparison.Ordinal);
    public static bool SupportsPreviousContext(string model) => string.Equals(model, DefaultFileModel, StringComparison.Ordinal)
        || string.Equals(model, Gpt4oModel, StringComparison.Ordinal)
        || string.Equals(model, Gpt4oMiniModel, StringComparison.Ordinal);
    public static bool SupportsSpeakerDiarization(string model) => string.Equals(model, DiarizeModel, StringComparison.Ordinal);

    /// <summary>
    /// Unknown names price at 0. For example, 10 minutes on the mini model costs 10 × 0.003 = 0.03.
    /// </summary>
    public static double DefaultPricePerMinute(string model) => model switch
    {
        DefaultFileModel => 0.006,
        Gpt4oModel => 0.006,
        DiarizeModel => 0.006,
        Gpt4oMiniModel => 0.003,
        _ => 0
    };
}
