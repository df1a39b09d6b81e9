using System.Text;
using CosmicTranscriber.Models;
using CosmicTranscriber.Services;

namespace CosmicTranscriber.Tests;

// The settings folder follows XDG_DATA_HOME, which is process-wide; the tests of one class never
// run at the same time, and no other class sets it.
public sealed class AppSettingsServiceTests : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Directory.CreateTempSubdirectory("ct-settings-").FullName;

    public AppSettingsServiceTests()
    {
        // This is set in the constructor, so every service a test creates resolves its folder
        // under the temporary data home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_dataHome, recursive: true);
    }

    [Fact]
    public void Load_without_a_file_gives_defaults_in_the_data_folder()
    {
        var service = new AppSettingsService();

        AppSettings settings = service.Load();

        Assert.Equal(Path.Combine(_dataHome, "CosmicTranscriber"), service.SettingsDirectory);
        // Schema version 0 marks defaults that were not read from a file.
        Assert.Equal(0, settings.SettingsSchemaVersion);
        Assert.Equal("gpt-transcribe", settings.Model);
        Assert.Equal("Cosmic Night", settings.Theme);
    }

    [Fact]
    public void Save_clamps_and_normalizes_then_load_reads_it_back()
    {
        var service = new AppSettingsService();
        var settings = new AppSettings
        {
            Model = "whisper-1",
            CustomPricePerMinute = double.NaN,
            ChunkMegabytes = 100,
            MaximumChunkMinutes = 1,
            RetryCount = -3,
            Theme = "cosmic paper",
            Language = "EN; fr en",
            Keywords = "Alpha\nalpha; Beta,,",
            MergeFiles = true
        };

        // The loop below checks the passed instance as well, so Save must normalize it in place.
        service.Save(settings);
        AppSettings loaded = service.Load();

        Assert.Equal(4, settings.SettingsSchemaVersion);
        foreach (AppSettings result in new[] { settings, loaded })
        {
            // The incoming values are each corrected: "whisper-1" is replaced, the NaN price takes
            // the model default, 100 MB is capped at 24, 1 minute is raised to 3, and -3 retries
            // become 0.
            Assert.Equal("gpt-transcribe", result.Model);
            Assert.Equal(0.0045, result.CustomPricePerMinute);
            Assert.Equal(24, result.ChunkMegabytes);
            Assert.Equal(3, result.MaximumChunkMinutes);
            Assert.Equal(0, result.RetryCount);
            Assert.Equal("Cosmic Paper", result.Theme);
            Assert.Equal("en, fr", result.Language);
            Assert.Equal("Alpha, Beta", result.Keywords);
            Assert.True(result.MergeFiles);
        }
    }

    [Theory]
    [InlineData(1, 0.006, "gpt-transcribe", 0.0045)]
    [InlineData(1, 0.01, "gpt-4o-transcribe", 0.01)]
    [InlineData(2, 0.006, "gpt-4o-transcribe", 0.006)]
    public void Load_moves_only_pre_version_2_files_at_the_old_default_price(int version, double price, string model, double expectedPrice)
    {
        var service = new AppSettingsService();
        File.WriteAllText(service.SettingsPath,
            $"{{\"settingsSchemaVersion\":{version},\"model\":\"gpt-4o-transcribe\",\"customPricePerMinute\":{price},\"language\":\"english\"}}");

        AppSettings settings = service.Load();

        Assert.Equal(model, settings.Model);
        Assert.Equal(expectedPrice, settings.CustomPricePerMinute);
        Assert.Equal(4, settings.SettingsSchemaVersion);
        // "english" has seven letters, so it fails the language check and is cleared instead of
        // failing the load.
        Assert.Equal(string.Empty, settings.Language);
    }

    [Theory]
    [InlineData("corrupt")]
    [InlineData("oversized")]
    [InlineData("invalid-utf8")]
    [InlineData("symlink")]
    public void Load_falls_back_to_defaults_for_an_unusable_file(string kind)
    {
        var service = new AppSettingsService();
        string valid = "{\"theme\":\"Cosmic Paper\"}";
        switch (kind)
        {
            case "corrupt":
                File.WriteAllText(service.SettingsPath, "{\"theme\":");
                break;
            case "oversized":
                // The file stays valid JSON with about 1 MiB of trailing spaces, so only its size
                // can cause the rejection.
                File.WriteAllText(service.SettingsPath, valid + new string(' ', 1024 * 1024));
                break;
            case "invalid-utf8":
                // The byte 0xFF never occurs in UTF-8, so decoding must fail rather than
                // substitute a character.
                File.WriteAllBytes(service.SettingsPath, [.. Encoding.UTF8.GetBytes("{\"theme\":\"Cosmic Paper\",\"keywords\":\""), 0xFF, (byte)'"', (byte)'}']);
                break;
            case "symlink":
                string target = Path.Combine(_dataHome, "elsewhere.json");
                File.WriteAllText(target, valid);
                // The link points at a valid file; it is refused only because it is a link.
                File.CreateSymbolicLink(service.SettingsPath, target);
                break;
        }

        AppSettings settings = service.Load();

        Assert.Equal("Cosmic Night", settings.Theme);
        Assert.Equal(0, settings.SettingsSchemaVersion);
    }
}
