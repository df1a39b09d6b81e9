namespace CosmicTranscriber.Utilities;

/// <summary>
/// File operations that refuse symbolic links and other reparse points, so a planted link cannot
/// redirect a read or a write.
/// </summary>
public static class SafeFileSystem
{
    /// <summary>
    /// Throws an IOException naming the description when the path is a reparse point. A missing
    /// path passes.
    /// </summary>
    public static void EnsureFileIsNotReparsePointIfPresent(string path, string description)
    {
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (FileNotFoundException)
        {
            return;
        }
        catch (DirectoryNotFoundException)
        {
            return;
        }

        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(description + " is a symbolic link or other reparse point: " + path);
        }
    }

    public static void CreateDirectoryWithoutReparsePoint(string path, string description)
    {
        // An existing folder is kept as it is, so a link standing at the path is refused afterwards.
        Directory.CreateDirectory(path);
        EnsureFileIsNotReparsePointIfPresent(path, description);
    }

    /// <summary>
    /// Writes the bytes to "name.guid.tmp" beside the target with write-through and a flush to
    /// disk, then moves that file over the target. The temporary file is deleted when anything
    /// fails.
    /// </summary>
    public static void WriteAllBytesDurableAtomic(string path, byte[] bytes, string description)
    {
        string fullPath = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(fullPath)
            ?? throw new IOException(description + " has no parent folder: " + path);
        string temporaryPath = Path.Combine(directory, Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            EnsureFileIsNotReparsePointIfPresent(fullPath, description);
            using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path is gone, so this only cleans up a failure.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
