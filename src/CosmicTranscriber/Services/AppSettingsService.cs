/*
 * Works out where the app's settings.json lives, reads it into an AppSettings object and writes it
 * back. The folder is chosen once, in the constructor, by probing candidate folders for write
 * access. Load and Save both pass the object through Normalize. Normalize migrates old values,
 * trims and clamps fields, and replaces invalid ones. Load turns a missing, unreadable or
 * malformed file into fresh defaults and writes a diagnostic, so startup does not fail on bad
 * settings.
 */
using System.Text;
using System.Text.Json;

using CosmicTranscriber.Models;
using CosmicTranscriber.Utilities;

namespace CosmicTranscriber.Services;
public sealed class AppSettingsService
{
    /// <summary>
    /// Byte cap (1 MiB) passed to BoundedFileReader, so the whole settings file is never read past
    /// this size.
    /// </summary>
    private const int MaximumSettingsFileBytes = 1024 * 1024;
    /// <summary>
    /// Case-insensitive names let hand-edited files match properties in any casing; indentation
    /// keeps saved files readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public AppSettingsService()
    {
        // The folder is fixed for the lifetime of the instance; SettingsPath is rebuilt from it on
        // every access.
        SettingsDirectory = ResolveSettingsDirectory();
    }

    public string SettingsDirectory { get; }
    public string SettingsPath { get { return Path.Combine(SettingsDirectory, "settings.json"); } }

    public AppSettings Load()
    {
        try
        {
            SafeFileSystem.EnsureFileIsNotReparsePointIfPresent(SettingsPath, "The settings file");
            byte[] bytes = BoundedFileReader.ReadAllBytes(SettingsPath, MaximumSettingsFileBytes);
            // Strict UTF-8 decoding throws DecoderFallbackException on invalid bytes, which the
            // filter below turns into defaults.
            // A file containing just JSON null deserializes to null, and it is treated like a
            // missing file.
            AppSettings settings = JsonSerializer.Deserialize<AppSettings>(new UTF8Encoding(false, true).GetString(bytes), JsonOptions)
                ?? new AppSettings();
            // Loaded values go through the same normalization as saved ones, so out-of-range edits
            // are corrected before the app uses them.
            Normalize(settings);
            StartupDiagnostics.Write("SETTINGS", "Settings loaded successfully.");
            return settings;
        }
        catch (FileNotFoundException)
        {
            StartupDiagnostics.Write("SETTINGS", "No settings file exists; using defaults.");
            return new AppSettings();
        }
        catch (DirectoryNotFoundException)
        {
            StartupDiagnostics.Write("SETTINGS", "No settings directory exists; using defaults.");
            return new AppSettings();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException or JsonException or NotSupportedException or InvalidDataException or DecoderFallbackException)
        {
            StartupDiagnostics.WriteException("SETTINGS FALLBACK", error);
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings, bool writeDiagnostic = true)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Normalization changes the caller's object in place, so after Save the caller sees the
        // same clamped values that were written.
        Normalize(settings);
        string json = JsonSerializer.Serialize(settings, JsonOptions);
        byte[] bytes = new UTF8Encoding(false).GetBytes(json);
        SafeFileSystem.WriteAllBytesDurableAtomic(SettingsPath, bytes, "The settings file");
        if (writeDiagnostic)
        {
            StartupDiagnostics.Write("SETTINGS", "Settings saved successfully.");
        }
    }

    private static string ResolveSettingsDirectory()
    {
        // Candidates are tried in the order they are added: Local AppData, then the temp folder,
        // then the executable folder. The first one that passes the write probe wins.
        var candidates = new List<(string Path, string Description)>();

        try
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localAppData))
            {
                candidates.Add((Path.Combine(localAppData, "CosmicTranscriber"), "Local AppData"));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            StartupDiagnostics.WriteException("SETTINGS DIRECTORY", error);
        }

        try
        {
            string? temp = Path.GetTempPath();
            if (!string.IsNullOrWhiteSpace(temp))
            {
                candidates.Add((Path.Combine(temp, "CosmicTranscriber"), "the current user's temporary folder"));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            StartupDiagnostics.WriteException("SETTINGS TEMP FALLBACK", error);
        }

        // This lower-priority fallback remains available when all user-profile folders are denied.
        string appDirectorySettings = Path.Combine(AppContext.BaseDirectory, "CosmicTranscriber-settings");
        // The executable-folder entry is added unconditionally, so the candidate list is never
        // empty.
        candidates.Add((appDirectorySettings, "the executable folder"));

        foreach ((string path, string description) in candidates)
        {
            if (CanUseSettingsDirectory(path, out Exception? failure))
            {
                // A writable folder other than the first preference is logged as a fallback.
                if (!string.Equals(description, "Local AppData", StringComparison.Ordinal))
                {
                    StartupDiagnostics.Write("SETTINGS FALLBACK", "Local AppData was unavailable or not writable; settings will use " + description + ".");
                }
                return path;
            }
            if (failure != null)
            {
                StartupDiagnostics.WriteException("SETTINGS DIRECTORY REJECTED", new IOException(description + " is not writable: " + path, failure));
            }
        }

        StartupDiagnostics.Write("SETTINGS FALLBACK", "No writable settings directory was found. The app will remain usable, but settings and secure key persistence may fail until Windows folder permissions are corrected.");
        // If every probe failed, the executable-folder path is still returned, so later saves to
        // it may throw.
        return appDirectorySettings;
    }

    /// <summary>
    /// Probes a folder by creating it, writing and flushing one byte to a uniquely named file, then
    /// deleting that file. Returns false with the caught exception in failure.
    /// </summary>
    private static bool CanUseSettingsDirectory(string path, out Exception? failure)
    {
        string? testPath = null;
        try
        {
            SafeFileSystem.CreateDirectoryWithoutReparsePoint(path, "The settings folder");
            // The process id plus a GUID keeps concurrent probes apart, and CreateNew never
            // overwrites an existing file.
            testPath = Path.Combine(path, ".settings-write-test-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream stream = new(testPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.WriteByte((byte)'C');
                stream.Flush(flushToDisk: true);
            }
            File.Delete(testPath);
            // Cleared after a successful delete so the finally block skips cleanup. If a step
            // after creation throws, the finally block tries to remove the leftover file.
            testPath = null;
            failure = null;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            failure = error;
            return false;
        }
        finally
        {
            if (testPath != null)
            {
                TryDelete(testPath);
            }
        }
    }


    private static void Normalize(AppSettings settings)
    {
        // One-time migration for files below schema version 2. A Gpt4oModel entry (any casing)
        // priced at 0.006 per minute, within a 1e-7 tolerance, switches to the default file model
        // and that model's price.
        if (settings.SettingsSchemaVersion < 2
            && string.Equals(settings.Model, TranscriptionModelCatalog.Gpt4oModel, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(settings.CustomPricePerMinute - 0.006d) < 0.0000001d)
        {
            settings.Model = TranscriptionModelCatalog.DefaultFileModel;
            settings.CustomPricePerMinute = TranscriptionModelCatalog.DefaultPricePerMinute(settings.Model);
        }
        // Stamped unconditionally, so the migration above cannot apply to a file this code has
        // already saved.
        settings.SettingsSchemaVersion = 4;

        settings.OutputDirectory = InputValidation.TruncateWithoutSplittingSurrogatePair(settings.OutputDirectory ?? string.Empty, 2048);
        // A null or blank model becomes the default; otherwise it is trimmed and cut to 128
        // characters.
        settings.Model = string.IsNullOrWhiteSpace(settings.Model) ? TranscriptionModelCatalog.DefaultFileModel : InputValidation.TruncateWithoutSplittingSurrogatePair(settings.Model.Trim(), 128);
        // A model without file-upload support is replaced, and its price is reset so price and
        // model stay paired.
        if (!TranscriptionModelCatalog.SupportsFileUploads(settings.Model))
        {
            settings.Model = TranscriptionModelCatalog.DefaultFileModel;
            settings.CustomPricePerMinute = TranscriptionModelCatalog.DefaultPricePerMinute(settings.Model);
        }
        // Lists that fail validation are cleared rather than failing the whole load.
        try { settings.Language = InputValidation.NormalizeLanguageList(settings.Language); }
        catch (ArgumentException) { settings.Language = string.Empty; }
        try { settings.Keywords = InputValidation.NormalizeKeywordList(settings.Keywords); }
        catch (ArgumentException) { settings.Keywords = string.Empty; }
        // Only null gets the default prompt; an empty string is kept as an intentionally empty
        // prompt.
        settings.Prompt = InputValidation.TruncateWithoutSplittingSurrogatePair(settings.Prompt ?? AppSettings.DefaultPrompt, 12000);
        // Clamping example: ChunkMegabytes 30 becomes 24 and 2 becomes 5. Minutes stay within 3 to
        // 5, and retries within 0 to 5.
        settings.ChunkMegabytes = Math.Clamp(settings.ChunkMegabytes, 5, 24);
        settings.MaximumChunkMinutes = Math.Clamp(settings.MaximumChunkMinutes, 3, 5);
        settings.RetryCount = Math.Clamp(settings.RetryCount, 0, 5);
        settings.CombinedTitle = InputValidation.TruncateWithoutSplittingSurrogatePair(settings.CombinedTitle ?? "Combined Transcript", 300);
        // Any theme other than "Cosmic Paper" (any casing), including null, becomes "Cosmic
        // Night".
        settings.Theme = string.Equals(settings.Theme, "Cosmic Paper", StringComparison.OrdinalIgnoreCase) ? "Cosmic Paper" : "Cosmic Night";
        // Runs after the model is settled, so NaN, infinite or negative prices reset to the final
        // model's default.
        if (!double.IsFinite(settings.CustomPricePerMinute) || settings.CustomPricePerMinute < 0d)
            settings.CustomPricePerMinute = TranscriptionModelCatalog.DefaultPricePerMinute(settings.Model);
    }

    /// <summary>
    /// Best-effort delete used for probe cleanup; I/O and permission errors are swallowed so
    /// cleanup cannot mask the probe's result.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
    }
}
