/*
 * Turns finished transcripts into UTF-8 .txt and/or .md files, either one set per source or one
 * combined set. Both public methods check the total size first, then build each document in memory
 * with the Build* helpers. Each document is saved through WriteUniqueAtomic, which never
 * overwrites an existing file. If any step fails, the files already written in that call are
 * deleted and the error is wrapped in TranscriptExportException.
 */
using System.IO;
using System.Text;
using CosmicTranscriber.Models;
using CosmicTranscriber.Utilities;
using static CosmicTranscriber.Utilities.InputValidation;

namespace CosmicTranscriber.Services;

public sealed class TranscriptOutputWriter
{
    /// <summary>
    /// A cap on the summed chunk text length across everything in one export. It is counted in .NET
    /// chars, not bytes.
    /// </summary>
    private const long MaximumExportCharacters = 25_000_000L;

    /// <summary>
    /// Returns the paths actually written, which can differ from the requested names when a suffix
    /// was needed. The list is empty if both export flags are false.
    /// </summary>
    public IReadOnlyList<string> WriteIndividual(
        FileTranscriptionResult result,
        string outputDirectory,
        bool exportText,
        bool exportMarkdown,
        bool includeTimestamps)
    {
        ArgumentNullException.ThrowIfNull(result);
        // This check runs outside the try, so its own TranscriptExportException reaches the caller
        // without being wrapped again.
        EnsureTranscriptSize([result]);

        var outputs = new List<string>();
        try
        {
            Directory.CreateDirectory(outputDirectory);
            // The ".transcript" tag comes before the extension, giving names like
            // "talk.transcript.txt".
            var safeName = Formatters.SafeFileName(result.SourceName) + ".transcript";
            if (exportText)
            {
                outputs.Add(WriteUniqueAtomic(
                    Path.Combine(outputDirectory, safeName + ".txt"),
                    BuildText(result, includeTimestamps)));
            }

            if (exportMarkdown)
            {
                outputs.Add(WriteUniqueAtomic(
                    Path.Combine(outputDirectory, safeName + ".md"),
                    BuildMarkdown(result, includeTimestamps)));
            }

            return outputs;
        }
        catch (Exception exception)
        {
            // If the Markdown write fails after the text file succeeded, this removes the text
            // file too, so a call leaves both files or neither.
            DeletePartialOutputs(outputs);
            throw new TranscriptExportException("Could not export the transcript files.", exception);
        }
    }

    public IReadOnlyList<string> WriteCombined(
        IReadOnlyList<FileTranscriptionResult> results,
        string title,
        string outputDirectory,
        bool exportText,
        bool exportMarkdown,
        bool includeTimestamps)
    {
        ArgumentNullException.ThrowIfNull(results);
        // An empty list is rejected before anything is created on disk.
        if (results.Count == 0)
        {
            throw new ArgumentException(
                "At least one completed transcript is required for a combined export.",
                nameof(results));
        }

        EnsureTranscriptSize(results);
        var outputs = new List<string>();
        try
        {
            Directory.CreateDirectory(outputDirectory);
            // The title is trimmed, cut to 300 chars and reduced through SingleLineForLog. It is
            // checked again below in case that leaves only whitespace.
            var documentTitle = string.IsNullOrWhiteSpace(title)
                ? "Combined Transcript"
                : InputValidation.SingleLineForLog(
                    InputValidation.TruncateWithoutSplittingSurrogatePair(title.Trim(), 300),
                    300);
            if (string.IsNullOrWhiteSpace(documentTitle))
            {
                documentTitle = "Combined Transcript";
            }

            var safeName = Formatters.SafeFileName(documentTitle);
            if (exportText)
            {
                var builder = new StringBuilder();
                builder.AppendLine(documentTitle);
                // The underline length is the title length kept between 8 and 120. A 3-char title
                // gets 8 '=' and a 200-char title gets 120.
                builder.AppendLine(new string('=', Math.Max(8, Math.Min(documentTitle.Length, 120))));
                builder.AppendLine();
                foreach (var result in results)
                {
                    builder.AppendLine(result.SourceName);
                    builder.AppendLine(new string('-', Math.Max(8, Math.Min(result.SourceName.Length, 120))));
                    builder.AppendLine(BuildTextBody(result, includeTimestamps));
                    builder.AppendLine();
                }

                outputs.Add(WriteUniqueAtomic(Path.Combine(outputDirectory, safeName + ".txt"), builder.ToString()));
            }

            if (exportMarkdown)
            {
                var builder = new StringBuilder();
                // The document title is level 1 and each source is level 2, so per-chunk and
                // per-speaker headings start at level 3.
                builder.Append("# ").AppendLine(MarkdownHeading(documentTitle));
                builder.AppendLine();
                foreach (var result in results)
                {
                    builder.Append("## ").AppendLine(MarkdownHeading(result.SourceName));
                    builder.AppendLine();
                    builder.AppendLine(BuildMarkdownBody(result, includeTimestamps, headingLevel: 3));
                    builder.AppendLine();
                }

                outputs.Add(WriteUniqueAtomic(Path.Combine(outputDirectory, safeName + ".md"), builder.ToString()));
            }

            return outputs;
        }
        catch (Exception exception)
        {
            DeletePartialOutputs(outputs);
            throw new TranscriptExportException("Could not export the combined transcript files.", exception);
        }
    }

    /// <summary>
    /// In the single-file text layout, the source name and an '=' underline sit above the body.
    /// </summary>
    private static string BuildText(
        FileTranscriptionResult result,
        bool includeTimestamps)
    {
        var builder = new StringBuilder();
        builder.AppendLine(result.SourceName);
        builder.AppendLine(new string('=', Math.Max(8, Math.Min(result.SourceName.Length, 120))));
        builder.AppendLine();
        builder.Append(BuildTextBody(result, includeTimestamps));
        return builder.ToString();
    }

    private static string BuildTextBody(
        FileTranscriptionResult result,
        bool includeTimestamps)
    {
        // The speaker layout is used only when the result is flagged as diarized and at least one
        // chunk really has segments. Otherwise every chunk is written as plain text.
        if (result.HasSpeakerDiarization && result.Chunks.Any(chunk => chunk.SpeakerSegments?.Count > 0))
        {
            return BuildDiarizedTextBody(result, includeTimestamps);
        }

        var builder = new StringBuilder();
        foreach (var chunk in result.Chunks)
        {
            if (includeTimestamps)
            {
                builder.Append('[')
                    .Append(Formatters.Timestamp(chunk.Start))
                    .Append('–')
                    .Append(Formatters.Timestamp(chunk.End))
                    .AppendLine("]");
            }

            // On this plain path, a chunk with empty text still adds its timestamp line and a
            // blank line.
            builder.AppendLine(chunk.Text.Trim());
            builder.AppendLine();
        }

        // The trim removes the trailing blank line left by the last chunk.
        return builder.ToString().TrimEnd();
    }

    private static string BuildDiarizedTextBody(
        FileTranscriptionResult result,
        bool includeTimestamps)
    {
        var builder = new StringBuilder();
        AppendChunkScopedSpeakerNotice(builder, result);
        foreach (var chunk in result.Chunks)
        {
            // On the diarized path, a chunk with no segments falls back to its whole text, but
            // only when that text is not blank.
            if (chunk.SpeakerSegments is not { Count: > 0 })
            {
                if (!string.IsNullOrWhiteSpace(chunk.Text))
                {
                    if (includeTimestamps)
                    {
                        builder.Append('[')
                            .Append(Formatters.Timestamp(chunk.Start))
                            .Append('–')
                            .Append(Formatters.Timestamp(chunk.End))
                            .AppendLine("]");
                    }

                    builder.AppendLine(chunk.Text.Trim());
                    builder.AppendLine();
                }

                continue;
            }

            foreach (var segment in chunk.SpeakerSegments)
            {
                if (includeTimestamps)
                {
                    builder.Append('[')
                        .Append(Formatters.Timestamp(segment.Start))
                        .Append('–')
                        .Append(Formatters.Timestamp(segment.End))
                        .Append("] ");
                }

                // A segment's timestamp shares a line with the speaker label, e.g. "[ts–ts] A:",
                // and the text follows on the next line.
                builder.Append(segment.Speaker).AppendLine(":");
                builder.AppendLine(segment.Text.Trim());
                builder.AppendLine();
            }
        }

        return builder.ToString().TrimEnd();
    }

    private static void AppendChunkScopedSpeakerNotice(
        StringBuilder builder,
        FileTranscriptionResult result)
    {
        // A single chunk gets no notice, because all its labels come from one response.
        if (result.Chunks.Count <= 1) return;
        builder.AppendLine(
            "Note: This recording exceeded one upload. Speaker labels are scoped to each Part; " +
            "the same letter in different Parts does not guarantee the same person.");
        builder.AppendLine();
    }

    private static string BuildMarkdown(
        FileTranscriptionResult result,
        bool includeTimestamps)
    {
        var builder = new StringBuilder();
        builder.Append("# ").AppendLine(MarkdownHeading(result.SourceName));
        builder.AppendLine();
        builder.Append(BuildMarkdownBody(result, includeTimestamps, headingLevel: 2));
        return builder.ToString();
    }

    private static string BuildMarkdownBody(
        FileTranscriptionResult result,
        bool includeTimestamps,
        int headingLevel)
    {
        if (result.HasSpeakerDiarization && result.Chunks.Any(chunk => chunk.SpeakerSegments?.Count > 0))
        {
            return BuildDiarizedMarkdownBody(result, includeTimestamps, headingLevel);
        }

        var builder = new StringBuilder();
        foreach (var chunk in result.Chunks)
        {
            if (includeTimestamps)
            {
                builder.Append(new string('#', headingLevel))
                    .Append(' ')
                    .Append(Formatters.Timestamp(chunk.Start))
                    .Append('–')
                    .AppendLine(Formatters.Timestamp(chunk.End));
                builder.AppendLine();
            }

            builder.AppendLine(chunk.Text.Trim());
            builder.AppendLine();
        }

        return builder.ToString().TrimEnd();
    }

    private static string BuildDiarizedMarkdownBody(
        FileTranscriptionResult result,
        bool includeTimestamps,
        int headingLevel)
    {
        var builder = new StringBuilder();
        // This is the Markdown version of AppendChunkScopedSpeakerNotice, written as a blockquote,
        // with the same rule of more than one chunk.
        if (result.Chunks.Count > 1)
        {
            builder.AppendLine(
                "> **Speaker-label scope:** This recording exceeded one upload. Labels are scoped " +
                "to each Part; the same letter in different Parts does not guarantee the same person.");
            builder.AppendLine();
        }

        foreach (var chunk in result.Chunks)
        {
            if (chunk.SpeakerSegments is not { Count: > 0 })
            {
                if (!string.IsNullOrWhiteSpace(chunk.Text))
                {
                    if (includeTimestamps)
                    {
                        builder.Append(new string('#', headingLevel))
                            .Append(' ')
                            .Append(Formatters.Timestamp(chunk.Start))
                            .Append('–')
                            .AppendLine(Formatters.Timestamp(chunk.End));
                        builder.AppendLine();
                    }

                    builder.AppendLine(chunk.Text.Trim());
                    builder.AppendLine();
                }

                continue;
            }

            foreach (var segment in chunk.SpeakerSegments)
            {
                // Each segment gets its own heading at headingLevel, with the speaker escaped and
                // the time range added after an em dash.
                builder.Append(new string('#', headingLevel)).Append(' ')
                    .Append(MarkdownHeading(segment.Speaker));
                if (includeTimestamps)
                {
                    builder.Append(" — ")
                        .Append(Formatters.Timestamp(segment.Start))
                        .Append('–')
                        .Append(Formatters.Timestamp(segment.End));
                }

                builder.AppendLine();
                builder.AppendLine();
                builder.AppendLine(segment.Text.Trim());
                builder.AppendLine();
            }
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The content is written once to a hidden temp file, which is then moved to the first free
    /// name. Callers never see a half-written file at the final path.
    /// </summary>
    private static string WriteUniqueAtomic(string requestedPath, string content)
    {
        var directory = Path.GetDirectoryName(requestedPath)
            ?? throw new InvalidOperationException("Cannot resolve the transcript output directory.");
        Directory.CreateDirectory(directory);
        var stem = Path.GetFileNameWithoutExtension(requestedPath) ?? "transcript";
        var extension = Path.GetExtension(requestedPath);
        // The process id and a GUID make the temp name unique, so parallel writes in the same
        // folder do not collide.
        var temporaryPath = Path.Combine(
            directory,
            $".{stem}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");
        try
        {
            // There is no byte-order mark, and the file always ends in exactly one newline,
            // however much trailing whitespace the content had.
            var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                .GetBytes(content.TrimEnd() + Environment.NewLine);
            // CreateNew fails rather than reuse an existing temp file. WriteThrough and
            // Flush(true) push the bytes to disk before the move.
            using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1_024,
                FileOptions.WriteThrough))
            {
                output.Write(bytes);
                output.Flush(flushToDisk: true);
            }

            // Attempt 1 tries the requested path. Later attempts add "-N" to the stem, e.g.
            // "talk.transcript-2.txt", up to suffix 9999.
            for (var attempt = 1; attempt < 10_000; attempt++)
            {
                var candidate = attempt == 1
                    ? requestedPath
                    : Path.Combine(directory, $"{stem}-{attempt}{extension}");
                try
                {
                    SafeFileSystem.EnsureFileIsNotReparsePointIfPresent(
                        temporaryPath,
                        "The temporary transcript output file");
                    // When overwrite is false, the move throws if the target exists. The filter
                    // retries only in that case, so any other IOException stops the loop.
                    File.Move(temporaryPath, candidate, overwrite: false);
                    return candidate;
                }
                catch (IOException) when (File.Exists(candidate))
                {
                }
            }

            // Reached only when all 9,999 candidates already exist.
            throw new IOException("Could not create a unique output filename.");
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this only cleans up on
            // failure or when the loop runs out.
            TryDelete(temporaryPath);
        }
    }

    private static void EnsureTranscriptSize(
        IEnumerable<FileTranscriptionResult> results)
    {
        long characters = 0;
        foreach (var result in results)
        {
            foreach (var chunk in result.Chunks)
            {
                // Comparing against the remaining allowance avoids adding first. With 24,999,000
                // chars counted, a 2,000-char chunk fails because 2,000 > 1,000.
                if (chunk.Text.Length > MaximumExportCharacters - characters)
                {
                    throw new TranscriptExportException(
                        $"The requested export exceeds the safe " +
                        $"{MaximumExportCharacters:N0}-character in-memory limit. " +
                        "Export fewer files together or split the source recording.");
                }

                characters += chunk.Text.Length;
            }
        }
    }

    private static string MarkdownHeading(string value)
    {
        // Escapes '#' after collapsing to one line, so a source or speaker name cannot add heading
        // markers.
        return InputValidation.SingleLineForLog(value, 500).Replace("#", "\\#", StringComparison.Ordinal);
    }

    private static void DeletePartialOutputs(IEnumerable<string> paths)
    {
        // Deletes only paths this call returned as written, never files that existed before.
        foreach (var path in paths) TryDelete(path);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Delete failures are swallowed so cleanup cannot hide the original exception. Errors
            // other than IO and access errors still propagate.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException)
        {
        }
    }
}
