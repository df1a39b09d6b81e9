using CosmicTranscriber.Models;
using CosmicTranscriber.Services;

namespace CosmicTranscriber.Tests;

public sealed class TranscriptOutputWriterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ct-export-").FullName;
    private readonly TranscriptOutputWriter _writer = new();

    /// <summary>
    /// xUnit makes a fresh instance per test, so each test gets its own temporary directory,
    /// removed here.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static FileTranscriptionResult Recording(string name, params ChunkTranscript[] chunks) =>
        new("/audio/" + name, name, TimeSpan.FromMinutes(10), chunks);

    private static ChunkTranscript Chunk(int index, int startMinutes, int endMinutes, string text) =>
        new(index, TimeSpan.FromMinutes(startMinutes), TimeSpan.FromMinutes(endMinutes), text, false);

    [Fact]
    public void WriteIndividual_writes_text_and_markdown_with_timestamps()
    {
        // The colon and question mark are replaced with underscores in the file names, but the
        // title inside each file keeps them. The 1510-minute end shows that hours are not wrapped
        // at 24: 1510 min is 25:10:00. Surrounding spaces in chunk text are trimmed.
        FileTranscriptionResult result = Recording("talk: one?.wav", Chunk(0, 0, 5, " Hello there. "), Chunk(1, 5, 1510, "Goodbye."));

        IReadOnlyList<string> paths = _writer.WriteIndividual(result, _root, exportText: true, exportMarkdown: true, includeTimestamps: true);

        Assert.Equal(
            [Path.Combine(_root, "talk_ one_.wav.transcript.txt"), Path.Combine(_root, "talk_ one_.wav.transcript.md")],
            paths);
        Assert.Equal(
            "talk: one?.wav\n==============\n\n[00:00:00–00:05:00]\nHello there.\n\n[00:05:00–25:10:00]\nGoodbye.\n",
            File.ReadAllText(paths[0]).ReplaceLineEndings("\n"));
        Assert.Equal(
            "# talk: one?.wav\n\n## 00:00:00–00:05:00\n\nHello there.\n\n## 00:05:00–25:10:00\n\nGoodbye.\n",
            File.ReadAllText(paths[1]).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void A_diarized_recording_keeps_the_plain_text_of_a_part_without_speaker_segments()
    {
        ChunkTranscript labelled = Chunk(0, 0, 5, "Hi. Hello.") with
        {
            SpeakerSegments = [new("A", TimeSpan.Zero, TimeSpan.FromSeconds(30), "Hi."), new("B", TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), "Hello.")]
        };
        // The labelled part is written once per speaker segment. The plain part falls back to its
        // own text, and the whitespace-only third part is left out entirely.
        FileTranscriptionResult result = Recording("call.wav", labelled, Chunk(1, 5, 10, "Plain part. "), Chunk(2, 10, 12, "  "));

        IReadOnlyList<string> paths = _writer.WriteIndividual(result, _root, exportText: true, exportMarkdown: true, includeTimestamps: true);

        Assert.Equal(
            "call.wav\n========\n\nNote: This recording exceeded one upload. Speaker labels are scoped to each Part; " +
            "the same letter in different Parts does not guarantee the same person.\n\n" +
            "[00:00:00–00:00:30] A:\nHi.\n\n[00:00:30–00:01:00] B:\nHello.\n\n[00:05:00–00:10:00]\nPlain part.\n",
            File.ReadAllText(paths[0]).ReplaceLineEndings("\n"));
        Assert.Equal(
            "# call.wav\n\n> **Speaker-label scope:** This recording exceeded one upload. Labels are scoped to each Part; " +
            "the same letter in different Parts does not guarantee the same person.\n\n" +
            "## A — 00:00:00–00:00:30\n\nHi.\n\n## B — 00:00:30–00:01:00\n\nHello.\n\n## 00:05:00–00:10:00\n\nPlain part.\n",
            File.ReadAllText(paths[1]).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void A_second_export_of_the_same_recording_gets_a_numbered_name()
    {
        FileTranscriptionResult result = Recording("memo.m4a", Chunk(0, 0, 1, "First."));
        _writer.WriteIndividual(result, _root, exportText: true, exportMarkdown: false, includeTimestamps: false);

        IReadOnlyList<string> second = _writer.WriteIndividual(result, _root, exportText: true, exportMarkdown: false, includeTimestamps: false);

        // The first export is not overwritten. The repeat gets a "-2" suffix, so two files exist
        // side by side.
        Assert.Equal([Path.Combine(_root, "memo.m4a.transcript-2.txt")], second);
        Assert.Equal(2, Directory.GetFiles(_root).Length);
    }

    [Fact]
    public void WriteCombined_writes_one_pair_with_a_section_per_recording()
    {
        IReadOnlyList<string> paths = _writer.WriteCombined(
            [Recording("a.wav", Chunk(0, 0, 1, "Alpha.")), Recording("b.wav", Chunk(0, 0, 1, "Beta."))],
            "  Weekly #sync\n notes  ",
            _root,
            exportText: true,
            exportMarkdown: true,
            includeTimestamps: false);

        // The title is trimmed and its inner newline collapses to one space. The '#' stays in the
        // file name.
        Assert.Equal([Path.Combine(_root, "Weekly #sync notes.txt"), Path.Combine(_root, "Weekly #sync notes.md")], paths);
        Assert.Equal(
            "Weekly #sync notes\n==================\n\na.wav\n--------\nAlpha.\n\nb.wav\n--------\nBeta.\n",
            File.ReadAllText(paths[0]).ReplaceLineEndings("\n"));
        // '#' is backslash-escaped in the Markdown heading so it is not read as heading syntax.
        Assert.Equal(
            "# Weekly \\#sync notes\n\n## a.wav\n\nAlpha.\n\n## b.wav\n\nBeta.\n",
            File.ReadAllText(paths[1]).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Refused_exports_leave_no_files()
    {
        string output = Path.Combine(_root, "out");
        // The second chunk is long enough that both export paths refuse it.
        FileTranscriptionResult huge = Recording("huge.wav", Chunk(0, 0, 1, "x"), Chunk(1, 1, 2, new string('x', 25_000_000)));

        Assert.Throws<ArgumentException>(() => _writer.WriteCombined([], "Title", output, true, true, true));
        Assert.Throws<TranscriptExportException>(() => _writer.WriteIndividual(huge, output, true, true, true));
        Assert.Throws<TranscriptExportException>(() => _writer.WriteCombined([huge], "Title", output, true, true, true));
        // Refusal happens before the output directory is created, so not even an empty folder is
        // left.
        Assert.False(Directory.Exists(output));
    }
}
