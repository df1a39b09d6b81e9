using System.Globalization;
using System.Text;

namespace CosmicTranscriber.Utilities;

public static class Formatters
{
    private const int MaximumFileNameCharacters = 120;

    /// <summary>
    /// Binary units: 512 shows as "512 B", 1536 as "1.5 KB" and 20971520 as "20.0 MB".
    /// </summary>
    public static string FileSize(long bytes)
    {
        string[] units = ["KB", "MB", "GB"];
        if (bytes < 1024)
        {
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        double size = bytes / 1024d;
        int unit = 0;
        while (size >= 1024d && unit < units.Length - 1)
        {
            size /= 1024d;
            unit++;
        }

        return size.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>
    /// "m:ss" under an hour and "h:mm:ss" from an hour, as the completion card shows elapsed time.
    /// </summary>
    public static string Duration(TimeSpan duration)
    {
        return duration.TotalHours >= 1
            ? ((int)duration.TotalHours).ToString(CultureInfo.InvariantCulture) + duration.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
            : duration.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// "hh:mm:ss" with whole hours counted past 24, so 25 hours shows as "25:00:00".
    /// </summary>
    public static string Timestamp(TimeSpan value)
    {
        return ((int)value.TotalHours).ToString("00", CultureInfo.InvariantCulture) + value.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces characters Windows forbids in a file name and control characters with '_', trims
    /// surrounding spaces and trailing dots, and keeps at most 120 characters. An empty result
    /// becomes "transcript".
    /// </summary>
    public static string SafeFileName(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (char character in name)
        {
            builder.Append(character is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*' || char.IsControl(character)
                ? '_'
                : character);
        }

        string safe = InputValidation.TruncateWithoutSplittingSurrogatePair(builder.ToString().Trim(' '), MaximumFileNameCharacters)
            .TrimEnd(' ', '.');
        return safe.Length == 0 ? "transcript" : safe;
    }
}
