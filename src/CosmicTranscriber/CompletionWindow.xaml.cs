/*
 * Builds a completion dialog from a transcription run's counts and elapsed time, switching
 * wording, icon and brush to a warning style when any item failed or was skipped. The constructor
 * validates input, stores the output directory as a full path and fills the XAML elements. On load
 * the window is shrunk and clamped to the desktop work area. The open-folder handler re-checks the
 * directory before asking the shell to open it, logging through StartupDiagnostics.
 */
using CosmicTranscriber.Utilities;

using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace CosmicTranscriber;

/// <summary>
/// Completion card shown after a transcription run finishes or stops.
/// It summarizes the result and gives the user a direct way to open the
/// configured output folder.
/// </summary>
public partial class CompletionWindow : Window
{
    private readonly string _outputDirectory;

    public CompletionWindow(
        string outputDirectory,
        int successCount,
        int failureCount,
        int skippedCount,
        int outputFileCount,
        TimeSpan elapsed)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        if (successCount < 0 || failureCount < 0 || skippedCount < 0 || outputFileCount < 0)
            throw new ArgumentOutOfRangeException(
                nameof(successCount),
                "Completion counts cannot be negative.");

        // Must run before any named element below is touched, because those fields are only
        // assigned by the generated component code.
        InitializeComponent();

        _outputDirectory = Path.GetFullPath(outputDirectory);
        // A run with only skipped items and no failures still gets the warning style.
        bool hasIssues = failureCount > 0 || skippedCount > 0;

        Title = hasIssues ? "Transcription completed with issues" : "Transcription complete";
        CompletionTitleText.Text = hasIssues ? "Run completed with issues" : "Transcription complete";
        CompletionSubtitleText.Text = hasIssues
            ? "Completed transcripts were saved; review the failed or skipped queue items."
            : "Your transcript files are ready.";

        IconText.Text = hasIssues ? "!" : "✓";
        IconText.Foreground = (Brush)FindResource(hasIssues ? "WarningBrush" : "SuccessBrush");
        IconBorder.BorderBrush = IconText.Foreground;

        // For example 1h 5m 3s shows as "1:05:03", while 4m 7s shows as "4:07".
        string elapsedText = elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss")
            : elapsed.ToString(@"m\:ss");

        SummaryText.Text =
            $"{successCount} succeeded  •  {failureCount} failed  •  {skippedCount} skipped\n" +
            $"{outputFileCount} output file(s)  •  {elapsedText} elapsed";

        OutputPathTextBox.Text = _outputDirectory;
        // This reflects the folder only at construction time, so the click handler checks again.
        OpenFolderButton.IsEnabled = Directory.Exists(_outputDirectory);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Rect workArea = SystemParameters.WorkArea;

        // The 24-unit margin keeps a gap from the screen edges, and the 360 floor stops the limits
        // from collapsing on tiny work areas.
        double maxWidth = Math.Max(360, workArea.Width - 24);
        double maxHeight = Math.Max(360, workArea.Height - 24);

        // Preserve a sensible minimum while shrinking the card on unusually
        // small displays or constrained remote-desktop sessions.
        MinWidth = Math.Min(MinWidth, maxWidth);
        MinHeight = Math.Min(MinHeight, maxHeight);
        Width = Math.Min(Width, maxWidth);
        Height = Math.Min(Height, maxHeight);

        // For example, a 1920-wide work area and a 600-wide card give a left offset of 660.
        double defaultLeft = workArea.Left + Math.Max(0.0, (workArea.Width - Width) / 2.0);
        double defaultTop = workArea.Top + Math.Max(0.0, (workArea.Height - Height) / 2.0);
        // WPF leaves Left and Top as NaN until a position is set, so the centered default is used
        // then.
        double left = double.IsFinite(Left) ? Left : defaultLeft;
        double top = double.IsFinite(Top) ? Top : defaultTop;

        // Max is applied after Min, so if the card is still wider than the work area its left edge
        // stays visible.
        Left = Math.Max(workArea.Left, Math.Min(left, workArea.Right - Width));
        Top = Math.Max(workArea.Top, Math.Min(top, workArea.Bottom - Height));
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!Directory.Exists(_outputDirectory))
            {
                OpenFolderButton.IsEnabled = false;
                MessageBox.Show(
                    this,
                    "The output folder no longer exists. Return to the main window and choose another output folder.",
                    "Output folder unavailable",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Shell execution lets Windows open the directory in its default file browser rather
            // than run it as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = _outputDirectory,
                UseShellExecute = true
            });

            StartupDiagnostics.Write("COMPLETION", "Opened output folder from the completion dialog.");
        }
        catch (Exception ex)
        {
            // Failures from Process.Start land here and are logged and shown instead of crashing
            // the dialog.
            StartupDiagnostics.WriteException("COMPLETION OPEN OUTPUT", ex);
            MessageBox.Show(
                this,
                "Windows could not open the output folder.\n\n" + ex.Message,
                "Cannot open output folder",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
