using CosmicTranscriber.Models;
using CosmicTranscriber.Services;

namespace CosmicTranscriber.Tests;

public sealed class TranscriptOutputWriterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ct-export-").FullName;
    private readonly TranscriptOutputWriter _writer = new();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static FileTranscriptionResult Recording(string name, params ChunkTranscript[] chunks) =>
        new("/audio/" + name, name, TimeSpan.FromMinutes(10), chunks);

    private static ChunkTranscript Chunk(int index, int startMinutes, int endMinutes, string text) =>
        new(index, TimeSpan.FromMinutes(startMinutes), TimeSpan.FromMinutes(endMinutes), text, false);

    [Fact]
    public void WriteIndividual_writes_text_and_markdown_with_timestamps()
    {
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
    public void A_second_export_of_the_same_recording_gets_a_numbered_name()
    {
        FileTranscriptionResult result = Recording("memo.m4a", Chunk(0, 0, 1, "First."));
        _writer.WriteIndividual(result, _root, exportText: true, exportMarkdown: false, includeTimestamps: false);

        IReadOnlyList<string> second = _writer.WriteIndividual(result, _root, exportText: true, exportMarkdown: false, includeTimestamps: false);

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

        Assert.Equal([Path.Combine(_root, "Weekly #sync notes.txt"), Path.Combine(_root, "Weekly #sync notes.md")], paths);
        Assert.Equal(
            "Weekly #sync notes\n==================\n\na.wav\n--------\nAlpha.\n\nb.wav\n--------\nBeta.\n",
            File.ReadAllText(paths[0]).ReplaceLineEndings("\n"));
        Assert.Equal(
            "# Weekly \\#sync notes\n\n## a.wav\n\nAlpha.\n\n## b.wav\n\nBeta.\n",
            File.ReadAllText(paths[1]).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Refused_exports_leave_no_files()
    {
        string output = Path.Combine(_root, "out");
        FileTranscriptionResult huge = Recording("huge.wav", Chunk(0, 0, 1, "x"), Chunk(1, 1, 2, new string('x', 25_000_000)));

        Assert.Throws<ArgumentException>(() => _writer.WriteCombined([], "Title", output, true, true, true));
        Assert.Throws<TranscriptExportException>(() => _writer.WriteIndividual(huge, output, true, true, true));
        Assert.Throws<TranscriptExportException>(() => _writer.WriteCombined([huge], "Title", output, true, true, true));
        Assert.False(Directory.Exists(output));
    }
}
