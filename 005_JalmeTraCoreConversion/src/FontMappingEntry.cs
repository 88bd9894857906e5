/*
 * Holds one font replacement rule, a source font name and the font to use instead. Each setter
 * raises PropertyChanged for its own property, so a bound editor can track edits.
 */
using System.ComponentModel;

namespace JalmeTra.Core.Conversion;

public sealed class FontMappingEntry : INotifyPropertyChanged
{
    private string _sourceFont = "";
    private string _targetFont = "";

    public string SourceFont
    {
        get => _sourceFont;
        set
        {
            // Assigning the value already held raises no event.
            if (_sourceFont == value) return;
            _sourceFont = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourceFont)));
        }
    }

    public string TargetFont
    {
        get => _targetFont;
        set
        {
            if (_targetFont == value) return;
            _targetFont = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetFont)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
