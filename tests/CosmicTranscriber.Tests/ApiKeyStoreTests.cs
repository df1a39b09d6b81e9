using CosmicTranscriber.Services;

namespace CosmicTranscriber.Tests;

// OPENAI_API_KEY is process-wide; only this class sets it, and its tests never run at once.
public sealed class ApiKeyStoreTests : IDisposable
{
    /// <summary>
    /// The value is captured before any test changes it, so Dispose can restore it; a null value
    /// unsets the variable.
    /// </summary>
    private readonly string? _previousKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and no vault
    /// file is shared between tests.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("ct-key-").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", _previousKey);
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void LoadPreferred_without_a_vault_takes_the_trimmed_environment_key()
    {
        // The leading spaces and the trailing newline must be trimmed away.
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "  sk-test-123 \n");

        ApiKeyLoadResult result = new ApiKeyStore(_directory).LoadPreferred();

        Assert.Equal(new ApiKeyLoadResult("sk-test-123", "OPENAI_API_KEY environment variable"), result);
    }

    [Fact]
    public void LoadPreferred_refuses_a_malformed_environment_key()
    {
        // A space inside the key makes it malformed, and no key is returned at all.
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "sk-test 123");

        ApiKeyLoadResult result = new ApiKeyStore(_directory).LoadPreferred();

        Assert.Equal(new ApiKeyLoadResult(string.Empty, "OPENAI_API_KEY is malformed"), result);
    }

    [Fact]
    public void LoadPreferred_falls_back_to_the_environment_when_the_vault_is_oversized()
    {
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "sk-env");
        // The file is 32 × 1024 + 1 = 32769 bytes, one byte past 32 KiB. It still counts as a
        // stored key but is not used.
        File.WriteAllBytes(Path.Combine(_directory, "openai-key.protected"), new byte[32 * 1024 + 1]);
        var store = new ApiKeyStore(_directory);

        ApiKeyLoadResult result = store.LoadPreferred();

        Assert.True(store.HasProtectedKey);
        Assert.Equal(new ApiKeyLoadResult("sk-env", "OPENAI_API_KEY environment variable"), result);
    }

    [Fact]
    public void ForgetProtected_removes_the_vault_and_its_temporary_files()
    {
        string vault = Path.Combine(_directory, "openai-key.protected");
        File.WriteAllBytes(vault, [1, 2, 3]);
        // This file is named like the "name.guid.tmp" files left by a durable write.
        File.WriteAllBytes(vault + ".0123abcd.tmp", [1, 2, 3]);
        File.WriteAllText(Path.Combine(_directory, "settings.json"), "{}");
        var store = new ApiKeyStore(_directory);
        Assert.True(store.HasProtectedKey);

        store.ForgetProtected();

        Assert.False(store.HasProtectedKey);
        // Only the unrelated settings file may remain.
        Assert.Equal(["settings.json"], Directory.GetFiles(_directory).Select(Path.GetFileName));
    }
}
