/*
 * Keeps one OpenAI API key for the current Windows user, encrypted with DPAPI in a file under the
 * settings folder, with the OPENAI_API_KEY environment variable as a fallback. LoadPreferred tries
 * the vault through LoadProtected first and reads the environment only when the vault yields
 * nothing or cannot be read. It returns the key with a label naming its source. SaveProtected and
 * ForgetProtected write and remove the file, and HasProtectedKey reports presence without
 * decrypting. Plaintext and ciphertext buffers are zeroed after each save and load.
 */
using System.Security.Cryptography;
using System.Text;
using CosmicTranscriber.Utilities;

namespace CosmicTranscriber.Services;

public sealed class ApiKeyStore
{
    /// <summary>
    /// Byte limit handed to the bounded reader for the vault file, 32 × 1024 = 32768.
    /// </summary>
    private const int MaximumProtectedFileBytes = 32 * 1024;
    /// <summary>
    /// Mixed into both Protect and Unprotect; a blob saved with one value fails to decrypt with
    /// another, and LoadProtected then reports no key, so changing it orphans every existing vault
    /// file.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CosmicTranscriber.OpenAI.ApiKey.v1");
    private readonly string _secretPath;

    public ApiKeyStore(string settingsDirectory)
    {
        _secretPath = Path.Combine(settingsDirectory, "openai-key.protected");
    }

    public ApiKeyLoadResult LoadPreferred()
    {
        try
        {
            // LoadProtected already turns a missing file, bad ciphertext or a malformed key into
            // an empty string, so only the security, IO and access errors below escape to here.
            string protectedKey = LoadProtected();
            if (!string.IsNullOrWhiteSpace(protectedKey))
            {
                StartupDiagnostics.Write("API KEY", "Loaded a key from the secure local vault.");
                return new ApiKeyLoadResult(protectedKey, "Secure local vault");
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            StartupDiagnostics.WriteException("API KEY VAULT UNREADABLE", exception);
            // An unreadable vault still lets an environment key through, but both labels record
            // that the vault failed so the caller can report it.
            ApiKeyLoadResult unreadableFallback = LoadEnvironment();
            return string.IsNullOrWhiteSpace(unreadableFallback.Key)
                ? new ApiKeyLoadResult(string.Empty, "Secure local vault could not be read")
                : new ApiKeyLoadResult(unreadableFallback.Key, "OPENAI_API_KEY (saved vault unreadable)");
        }

        ApiKeyLoadResult environmentKey = LoadEnvironment();
        StartupDiagnostics.Write("API KEY", string.IsNullOrWhiteSpace(environmentKey.Key)
            ? "No usable saved or environment API key was found."
            : "Loaded a key from OPENAI_API_KEY.");
        return environmentKey;
    }

    public ApiKeyLoadResult LoadEnvironment()
    {
        string? raw = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
        if (string.IsNullOrWhiteSpace(raw)) return new ApiKeyLoadResult(string.Empty, "OPENAI_API_KEY not found");
        // NormalizeApiKey signals a malformed key with ArgumentException; that becomes an empty
        // key plus a reason instead of an exception, so startup continues.
        try { return new ApiKeyLoadResult(InputValidation.NormalizeApiKey(raw), "OPENAI_API_KEY environment variable"); }
        catch (ArgumentException) { return new ApiKeyLoadResult(string.Empty, "OPENAI_API_KEY is malformed"); }
    }

    public void SaveProtected(string key)
    {
        // Normalizing first means an invalid key throws before the folder or file is touched.
        string normalized = InputValidation.NormalizeApiKey(key);
        SafeFileSystem.CreateDirectoryWithoutReparsePoint(Path.GetDirectoryName(_secretPath) ?? throw new InvalidOperationException("Cannot resolve the secure key directory."), "The secure API-key folder");
        byte[] keyBytes = Encoding.UTF8.GetBytes(normalized);
        byte[]? protectedBytes = null;
        try
        {
            // CurrentUser scope ties the blob to this Windows account, so another user cannot
            // decrypt it; LoadProtected must use the same scope and Entropy.
            protectedBytes = ProtectedData.Protect(keyBytes, Entropy, DataProtectionScope.CurrentUser);
            SafeFileSystem.WriteAllBytesDurableAtomic(_secretPath, protectedBytes, "The protected API-key file");
            StartupDiagnostics.Write("API KEY", "Secure local API-key storage updated.");
        }
        finally
        {
            // Runs even when protection or the write throws, so no plaintext or ciphertext buffer
            // is left behind.
            CryptographicOperations.ZeroMemory(keyBytes);
            if (protectedBytes != null)
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
    }

    public string LoadProtected()
    {
        try
        {
            SafeFileSystem.EnsureFileIsNotReparsePointIfPresent(_secretPath, "The protected API-key file");
            byte[] protectedBytes = BoundedFileReader.ReadAllBytes(_secretPath, MaximumProtectedFileBytes);

            byte[]? unprotected = null;
            try
            {
                unprotected = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                // The decoder throws on invalid bytes, so a decrypted blob that is not valid UTF-8
                // raises DecoderFallbackException, an ArgumentException, which the handler below
                // turns into an empty key.
                return InputValidation.NormalizeApiKey(new UTF8Encoding(false, true).GetString(unprotected));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
                if (unprotected != null)
                {
                    CryptographicOperations.ZeroMemory(unprotected);
                }
            }
        }
        catch (FileNotFoundException) { return string.Empty; }
        catch (DirectoryNotFoundException) { return string.Empty; }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException or InvalidDataException)
        {
            // Wrong user, wrong entropy, corrupt data and malformed content are logged and treated
            // as no key, so LoadPreferred moves on to the environment.
            StartupDiagnostics.WriteException("API KEY LOAD FALLBACK", exception);
            return string.Empty;
        }
    }

    /// <summary>
    /// Presence comes from file attributes alone, so a file that LoadProtected would reject still
    /// counts as present.
    /// </summary>
    public bool HasProtectedKey
    {
        get
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(_secretPath);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    throw new IOException("The protected API-key path is not a regular file.");
                }

                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
            {
                // Keep the saved key visible if Windows temporarily denies attribute access.
                StartupDiagnostics.WriteException("API KEY VAULT PRESENCE UNKNOWN", exception);
                return true;
            }
        }
    }

    public void ForgetProtected()
    {
        try
        {
            SafeFileSystem.EnsureFileIsNotReparsePointIfPresent(_secretPath, "The protected API-key file");
            // File.Delete does not throw when the file is already gone, so forgetting twice
            // succeeds; other failures are rewrapped with a user-facing message.
            File.Delete(_secretPath);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            throw new IOException("The securely stored API key could not be removed.", exception);
        }

        // Reached only after the main file was deleted; its own failures are swallowed.
        TryDeleteTemporaryFiles();
        StartupDiagnostics.Write("API KEY", "Secure local API-key storage removed.");
    }

    private void TryDeleteTemporaryFiles()
    {
        try
        {
            string? directory = Path.GetDirectoryName(_secretPath);
            if (directory == null || !Directory.Exists(directory))
            {
                return;
            }

            // Each leftover is deleted on its own, so one locked file does not stop the rest.
            foreach (string temporary in Directory.EnumerateFiles(directory, "openai-key.protected.*.tmp"))
            {
                TryDelete(temporary);
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // Leftover temporary files are best-effort cleanup only.
        }
    }

    /// <summary>
    /// Ignores IO, access and security errors; any other exception still propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.Security.SecurityException)
        {
        }
    }
}
