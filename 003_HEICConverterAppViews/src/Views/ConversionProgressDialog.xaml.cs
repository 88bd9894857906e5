using System.Windows;

namespace HEICConverter.App.Views;

/// <summary>
/// Progress over every format pass: a pass reports files done within it, and the offset is what the
/// earlier passes completed.
/// </summary>
public partial class ConversionProgressDialog : Window
{
    private readonly CancellationTokenSource _cts = new();
    private readonly int _totalOperations;
    private int _completedOffset;

    public ConversionProgressDialog(string formatLabel, int totalOperations)
    {
        InitializeComponent();
        _totalOperations = Math.Max(1, totalOperations);
        FormatText.Text = $"Converting to {formatLabel}";
        Bar.Maximum = _totalOperations;
        Closing += (_, _) => _cts.Cancel();
    }

    /// <summary>Read from the worker thread; cancelled by the Cancel button or by closing.</summary>
    public CancellationToken CancellationToken => _cts.Token;

    public bool WasCancelled { get; private set; }

    public void UpdateProgress(ParallelConversionProgress progress)
    {
        var done = Math.Min(_totalOperations, _completedOffset + progress.CompletedCount);
        Bar.Value = done;
        CountText.Text = $"{done} of {_totalOperations}";
    }

    public void SetCompletedOffset(int offset) => _completedOffset = offset;

    public void SetFormatPass(int index, int count, string formatLabel) =>
        FormatText.Text = count > 1 ? $"Converting to {formatLabel} ({index + 1} of {count})" : $"Converting to {formatLabel}";

    public void MarkComplete()
    {
        Bar.Value = _totalOperations;
        CountText.Text = $"{_totalOperations} of {_totalOperations}";
        CancelButton.IsEnabled = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        WasCancelled = true;
        _cts.Cancel();
        CancelButton.IsEnabled = false;
    }
}
