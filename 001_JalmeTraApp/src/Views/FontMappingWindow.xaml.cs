using System.Collections.ObjectModel;
using System.Windows;
using JalmeTra.App.Services;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Services;

namespace JalmeTra.App.Views;

/// <summary>Edits JalmeTra.Core's font substitutions, offering the fonts installed on this machine.</summary>
public partial class FontMappingWindow : Window
{
    private ObservableCollection<FontMappingEntry> _mappings = new();

    public FontMappingWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        TargetColumn.ItemsSource = InstalledFontNames.All;
        Reload();
    }

    private void Reload()
    {
        _mappings = new ObservableCollection<FontMappingEntry>(FontMappingService.Load(App.Product));
        MappingGrid.ItemsSource = _mappings;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var entry = new FontMappingEntry();
        _mappings.Add(entry);
        MappingGrid.SelectedItem = entry;
        MappingGrid.ScrollIntoView(entry);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        foreach (var entry in MappingGrid.SelectedItems.OfType<FontMappingEntry>().ToList())
            _mappings.Remove(entry);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        FontMappingService.ResetToDefaults(App.Product);
        Reload();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        MappingGrid.CommitEdit();
        FontMappingService.Save(App.Product, _mappings.Where(m => !string.IsNullOrWhiteSpace(m.SourceFont) && !string.IsNullOrWhiteSpace(m.TargetFont)));
        DialogResult = true;
    }
}
