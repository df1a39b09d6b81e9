namespace CosmicTranscriber.Services;

/// <summary>
/// A resolved API key, empty when none was found, and a description of where it came from.
/// </summary>
public sealed record ApiKeyLoadResult(string Key, string Source);
