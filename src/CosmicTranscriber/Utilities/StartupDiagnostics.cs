using System.Globalization;

namespace CosmicTranscriber.Utilities;

/// <summary>
/// Appends timestamped one-line entries to startup-diagnostics.log in the user's temporary folder.
/// It is used from catch blocks and before the settings folder is known, so it never throws.
/// </summary>
public static class StartupDiagnostics
{
    private const int MaximumMessageCharacters = 4000;
    private static readonly object WriteLock = new();

    public static void Write(string category, string message)
    {
        try
        {
            string directory = Path.Combine(Path.GetTempPath(), "CosmicTranscriber");
            string line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)
                + " [" + InputValidation.SingleLineForLog(category, 100) + "] "
                + InputValidation.SingleLineForLog(message, MaximumMessageCharacters)
                + Environment.NewLine;
            // One lock for the whole process keeps lines from several threads apart.
            lock (WriteLock)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "startup-diagnostics.log"), line);
            }
        }
        catch (Exception)
        {
            // Diagnostics are best effort and must never replace the error being reported.
        }
    }

    public static void WriteException(string category, Exception exception)
    {
        string message;
        try
        {
            message = exception.ToString();
        }
        catch (Exception)
        {
            message = exception.GetType().FullName ?? "Unknown exception";
        }

        Write(category, message);
    }
}
