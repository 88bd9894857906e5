/*
 * Collects the first-run choices into an OnboardingAnswers object, which the caller reads once the
 * dialog closes. Done builds the formats and output mode from the checkboxes and radio buttons.
 * Folders, files, output folder and start flag are never filled here, so they keep their empty
 * defaults.
 */
using System.Windows;
using HEICConverter.Core.Conversion;

namespace HEICConverter.App.Views;

/// <summary>What the onboarding asked; MainWindow applies it.</summary>
public sealed class OnboardingAnswers
{
    public bool IncludeSubfolders { get; init; }
    public List<OutputFormat> Formats { get; init; } = new();
    public OutputMode OutputMode { get; init; }
    public string? OutputDirectory { get; init; }
    public List<string> Folders { get; init; } = new();
    public List<string> Files { get; init; } = new();
    public bool StartConversion { get; init; }
}

public partial class OnboardingWizardWindow : Window
{
    public OnboardingWizardWindow()
    {
        InitializeComponent();
    }

    public bool DontShowAgain => DontShowAgainCheck.IsChecked == true;

    /// <summary>
    /// Keeps Jpg as the only format when the window closes without Done.
    /// </summary>
    public OnboardingAnswers Answers { get; private set; } = new() { Formats = { OutputFormat.Jpg } };

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // Formats follow a fixed Jpg, Png, Webp, Pdf order and may be empty when nothing is
        // checked.
        var formats = new List<OutputFormat>();
        if (JpgCheck.IsChecked == true) formats.Add(OutputFormat.Jpg);
        if (PngCheck.IsChecked == true) formats.Add(OutputFormat.Png);
        if (WebpCheck.IsChecked == true) formats.Add(OutputFormat.Webp);
        if (PdfCheck.IsChecked == true) formats.Add(OutputFormat.Pdf);
        // Replace wins over Mirror, and Alongside is used when neither radio button is checked.
        Answers = new OnboardingAnswers
        {
            IncludeSubfolders = SubfoldersCheck.IsChecked == true,
            Formats = formats,
            OutputMode = ReplaceRadio.IsChecked == true ? OutputMode.Replace
                : MirrorRadio.IsChecked == true ? OutputMode.Mirror
                : OutputMode.Alongside
        };
        DialogResult = true;
    }
}
