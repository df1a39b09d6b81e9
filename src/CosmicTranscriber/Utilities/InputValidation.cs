using System.Text;

namespace CosmicTranscriber.Utilities;

public static class InputValidation
{
    /// <summary>
    /// Trims the key and refuses an empty one or one holding whitespace, control or non-ASCII
    /// characters, since it is sent in an HTTP header.
    /// </summary>
    public static string NormalizeApiKey(string? key)
    {
        string normalized = key?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
        {
            throw new ArgumentException("The API key is empty.", nameof(key));
        }

        if (normalized.Any(character => character > '\u007E' || char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new ArgumentException("The API key holds whitespace, control or non-ASCII characters.", nameof(key));
        }

        return normalized;
    }

    /// <summary>
    /// Keeps at most maximumLength characters; a cut that would leave the high half of a surrogate
    /// pair drops that half too.
    /// </summary>
    public static string TruncateWithoutSplittingSurrogatePair(string value, int maximumLength)
    {
        if (value.Length <= maximumLength)
        {
            return value;
        }

        int length = maximumLength > 0 && char.IsHighSurrogate(value[maximumLength - 1])
            ? maximumLength - 1
            : maximumLength;
        return value[..length];
    }

    /// <summary>
    /// Control characters and line breaks become spaces, runs of whitespace become one space, and
    /// the result is trimmed and truncated.
    /// </summary>
    public static string SingleLineForLog(string? value, int maximumLength)
    {
        var builder = new StringBuilder();
        bool pendingSpace = false;
        foreach (char character in value ?? string.Empty)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(character);
        }

        return TruncateWithoutSplittingSurrogatePair(builder.ToString(), maximumLength);
    }

    /// <summary>
    /// "EN; fr en" becomes "en, fr". Each entry must be a two- or three-letter code.
    /// </summary>
    public static string NormalizeLanguageList(string? value)
    {
        string[] entries = (value ?? string.Empty)
            .Split([',', ';'])
            .SelectMany(part => part.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Select(entry => entry.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        foreach (string entry in entries)
        {
            if (entry.Length is < 2 or > 3 || !entry.All(char.IsAsciiLetterLower))
            {
                throw new ArgumentException("'" + entry + "' is not a two- or three-letter language code.", nameof(value));
            }
        }

        return string.Join(", ", entries);
    }

    /// <summary>
    /// Entries are split on commas, semicolons and line breaks, trimmed, and empty or repeated
    /// entries (ignoring case) are dropped. An entry holding a control character is refused.
    /// </summary>
    public static string NormalizeKeywordList(string? value)
    {
        string[] entries = (value ?? string.Empty)
            .Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (entries.Any(entry => entry.Any(char.IsControl)))
        {
            throw new ArgumentException("A keyword holds a control character.", nameof(value));
        }

        return string.Join(", ", entries);
    }
}
