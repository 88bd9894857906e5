/*
 * Binds the saved sessions to a list, sorted by date descending and flattened into rows whose
 * formats read as one text, such as "Jpg, Png".
 */
using System.Windows;
using HEICConverter.Core.History;

namespace HEICConverter.App.Views;

/// <summary>Lists the saved conversion sessions, newest first.</summary>
public partial class ConversionHistoryWindow : Window
{
    public ConversionHistoryWindow()
    {
        InitializeComponent();
        SessionList.ItemsSource = new ConversionHistoryService().GetSessions()
            .OrderByDescending(s => s.Date)
            .Select(s => new { s.Date, FormatsText = string.Join(", ", s.Formats), s.SuccessCount, s.FailureCount, s.SkippedCount, s.OutputDirectory })
            .ToList();
    }
}
