/*
 * A static lookup of the transcription model names the app accepts for file uploads. It records
 * which request options each model takes and its default per-minute price. Every check compares
 * names ordinal and case-insensitively, so "GPT-TRANSCRIBE" matches DefaultFileModel, while a null
 * or unknown name fails the checks.
 */
namespace CosmicTranscriber.Models;

public static class TranscriptionModelCatalog
{
    public const string DefaultFileModel = "gpt-transcribe";
    public const string Gpt4oModel = "gpt-4o-transcribe";
    public const string DiarizeModel = "gpt-4o-transcribe-diarize";
    public const string Gpt4oMiniModel = "gpt-4o-mini-transcribe";

    /// <summary>
    /// Exposes the private array only as a read-only list, so callers cannot replace its entries
    /// through this property.
    /// </summary>
    public static IReadOnlyList<string> FileModels => FileModelIds;

    private static readonly string[] FileModelIds =
    [
        DefaultFileModel,
        DiarizeModel,
        Gpt4oModel,
        Gpt4oMiniModel
    ];

    public static bool SupportsFileUploads(string model)
    {
        return FileModelIds.Contains(model, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Plural language hints and keyword hints are accepted only for DefaultFileModel.
    /// </summary>
    public static bool UsesPluralLanguageHints(string model)
    {
        return string.Equals(model, DefaultFileModel, StringComparison.OrdinalIgnoreCase);
    }

    public static bool SupportsKeywordHints(string model)
    {
        return string.Equals(model, DefaultFileModel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only DiarizeModel is excluded, so previous-context chaining, which reuses this check, is off
    /// for it as well.
    /// </summary>
    public static bool SupportsPrompt(string model)
    {
        return !SupportsSpeakerDiarization(model);
    }

    public static bool SupportsPreviousContext(string model)
    {
        return SupportsPrompt(model);
    }

    public static bool SupportsSpeakerDiarization(string model)
    {
        return string.Equals(model, DiarizeModel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any name that is not DefaultFileModel or Gpt4oMiniModel, including unknown ones, ends up at
    /// 0.0060.
    /// </summary>
    public static double DefaultPricePerMinute(string model)
    {
        if (string.Equals(model, DefaultFileModel, StringComparison.OrdinalIgnoreCase))
        {
            return 0.0045;
        }

        if (string.Equals(model, Gpt4oMiniModel, StringComparison.OrdinalIgnoreCase))
        {
            return 0.0030;
        }

        if (string.Equals(model, Gpt4oModel, StringComparison.OrdinalIgnoreCase)
            || string.Equals(model, DiarizeModel, StringComparison.OrdinalIgnoreCase))
        {
            return 0.0060;
        }

        return 0.0060;
    }
}
