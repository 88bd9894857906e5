/*
 * Defines the private row, tree-node and record types that this window binds into its lists, trees
 * and chips. It also holds the static extension sets used to pick a preview path, and a helper
 * that collapses a visible element while recording it. Row classes wrap a stored entry and build
 * their display strings on each read through LibraryStrings. The two tree-node classes raise
 * PropertyChanged only for expansion and multi-selection, since every other member is init-only or
 * computed from init-only values. The extension sets compare case-insensitively and overlap, so
 * membership in one set does not exclude another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow : Window
{
    /// <summary>
    /// Records an element in _overlayHiddenHwndHosts before collapsing it.
    /// </summary>
    private void HideHwndHostForOverlay(System.Windows.UIElement el)
    {
        // Null or already hidden elements are skipped, so the list only ever holds elements that
        // were visible at the moment this method hid them.
        if (el is null || el.Visibility != Visibility.Visible)
            return;
        // The Contains check keeps an element from being listed twice if it becomes visible again
        // and is hidden a second time.
        if (!_overlayHiddenHwndHosts.Contains(el))
            _overlayHiddenHwndHosts.Add(el);
        el.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Node for the bookmark tree. Its label, group, item and sub-text are init-only, so
    /// LabelWeight and SubTextVisibility never change after construction and need no notification.
    /// Only IsExpanded raises PropertyChanged.
    /// </summary>
    private sealed class BookmarkTreeNode : System.ComponentModel.INotifyPropertyChanged
    {
        public string Label { get; init; } = "";
        public string? SubText { get; init; }
        public FontWeight LabelWeight => IsGroup ? FontWeights.SemiBold : FontWeights.Normal;
        public Visibility SubTextVisibility => string.IsNullOrEmpty(SubText) ? Visibility.Collapsed : Visibility.Visible;
        public bool IsGroup { get; init; }
        public LibraryBookmarkGroup? Group { get; init; }
        public LibraryBookmarkItem? BookmarkItem { get; init; }
        public ObservableCollection<BookmarkTreeNode> Children { get; } = new();

        /// <summary>
        /// Bookmark nodes start expanded, unlike ConceptTreeNode, whose flag defaults to false.
        /// </summary>
        private bool _isExpanded = true;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // The equality guard raises PropertyChanged only on a real change, so a binding
                // that writes the same value back does not trigger another update.
                if (_isExpanded == value)
                    return;
                _isExpanded = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    private sealed class SavedLibraryRow
    {
        public required SavedLibraryEntry Entry { get; init; }
        public string DisplayName => Entry.DisplayName;
        public string FolderPath => Entry.FolderPath;
        /// <summary>
        /// An unpinned entry yields an empty string, so the pin column renders nothing rather than
        /// a placeholder.
        /// </summary>
        public string PinGlyph => Entry.IsPinned ? "\uE735" : "";
        public string MetaLine
        {
            get
            {
                var parts = new List<string>();
                // The file count part is added only when the count is known. With FileCount null
                // the line holds a single time part, and with a count it holds two parts joined by
                // " · ".
                if (Entry.FileCount is { } n)
                    parts.Add(LibraryStrings.Format(LibraryStrings.Common_FileCount, n));
                // The index time is preferred over the open time. Both are stored as UTC and
                // converted to local time only for display.
                if (Entry.LastIndexedUtc is { } ix)
                    parts.Add(LibraryStrings.Format(LibraryStrings.Libraries_MetaIndexed, ix.ToLocalTime()));
                else
                    parts.Add(LibraryStrings.Format(LibraryStrings.Libraries_MetaOpened, Entry.LastOpenedUtc.ToLocalTime()));
                return string.Join(" · ", parts);
            }
        }
    }

    private sealed class HistoryRow
    {
        public required string Title { get; init; }
        public required string Detail { get; init; }
    }

    private sealed class SavedSearchRow
    {
        public required SavedSearchEntry Entry { get; init; }
        public string Name => Entry.Name;
        public string Summary
        {
            get
            {
                // Parts are added in a fixed order: query, extension, path prefix, any-word mode,
                // title-only, tags. An entry with no filters at all falls back to
                // Search_SavedSummaryEmpty instead of an empty string.
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(Entry.Query))
                    parts.Add(LibraryStrings.Format(LibraryStrings.Search_SavedSummaryQuery, Entry.Query));
                if (!string.IsNullOrWhiteSpace(Entry.Extension))
                    parts.Add(Entry.Extension.TrimStart('.').ToUpperInvariant());
                if (!string.IsNullOrWhiteSpace(Entry.PathPrefix))
                    parts.Add(Entry.PathPrefix!);
                // Only "Or", matched case-insensitively, adds the any-word chip. Any other value,
                // including null, adds nothing.
                if (string.Equals(Entry.MatchMode, "Or", StringComparison.OrdinalIgnoreCase))
                    parts.Add(LibraryStrings.Search_RefineChipAnyWord);
                if (Entry.TitleOnly)
                    parts.Add(LibraryStrings.Search_SavedSummaryTitleOnly);
                if (Entry.TagNames.Count > 0)
                    parts.Add(LibraryStrings.Format(LibraryStrings.Search_SavedSummaryTags, string.Join(", ", Entry.TagNames)));
                return parts.Count > 0 ? string.Join(" · ", parts) : LibraryStrings.Search_SavedSummaryEmpty;
            }
        }
    }

    private readonly record struct OnboardingStep(
        string TitleKey,
        string BodyKey,
        LeftSidebarMode? Mode,
        bool? ShowRightSidebar,
        OnboardingFocus Focus);

    private readonly record struct PreviewNavTiming(string Kind, string Uri, long StartTimestamp);

    private sealed class PropTagChipItem
    {
        public required string Tag { get; init; }
        public bool IsUserTag { get; init; }
        /// <summary>
        /// The tooltip wording depends on IsUserTag: a user tag offers removal, while any other tag
        /// offers hiding.
        /// </summary>
        public string RemoveToolTip => IsUserTag ? LibraryStrings.Props_RemoveTagTooltip : LibraryStrings.Props_HideTagTooltip;
    }

    private sealed record LoadActivityItem(string Display, string Full);

    private sealed class NavFileItem
    {
        /// <summary>
        /// The occurrence and tag default to null and "" when a file is listed without a tag
        /// context.
        /// </summary>
        public NavFileItem(LibraryIndexDocument file, TagOccurrence? occurrence = null, string tag = "")
        {
            File = file;
            Occurrence = occurrence;
            Tag = tag;
        }

        public LibraryIndexDocument File { get; }
        public TagOccurrence? Occurrence { get; }
        public string Tag { get; }
        public string Title => File.Title;
        public string RelativePath => File.RelativePath;
    }

    /// <summary>
    /// Keeps the hit, query and brush so that CreateSnippetDocument can build the highlighted
    /// snippet on demand rather than at construction.
    /// </summary>
    private sealed class SearchHitRow : ISearchSnippetSource
    {
        public SearchHitRow(LibrarySearchHit hit, string highlightQuery, Brush foreground)
        {
            Hit = hit;
            HighlightQuery = highlightQuery;
            Foreground = foreground;
        }

        public LibrarySearchHit Hit { get; }
        public string Title => Hit.Title;
        public string RelativePath => Hit.RelativePath;
        public string HighlightQuery { get; }
        public Brush Foreground { get; }

        public FlowDocument CreateSnippetDocument() =>
            SearchSnippetHighlight.BuildForHit(Hit, HighlightQuery, Foreground);
    }

    /// <summary>
    /// ".tif" and ".tiff" appear both here and in MagickPreviewExtensions, so a caller's order of
    /// checks decides which path those files take.
    /// </summary>
    private static readonly HashSet<string> NativeImageExtensions =
    new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".ico"
    };
    private static readonly HashSet<string> MagickPreviewExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".webp", ".heic", ".heif", ".avif", ".tif", ".tiff"
        };

    private static readonly HashSet<string> HtmlPreviewExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".html", ".htm", ".svg" };
    private static readonly HashSet<string> PlainTextPreviewExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".txt", ".log", ".tex", ".ltx", ".srt", ".vtt" };
    /// <summary>
    /// Spans HTML, SVG, PDF, image, audio and video extensions, overlapping the HTML and image sets
    /// above.
    /// </summary>
    private static readonly HashSet<string> WebViewMediaExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".html", ".htm", ".svg", ".pdf", ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff",
            ".webp", ".heic", ".heif", ".avif", ".ico", ".mp3", ".flac", ".wav", ".ogg", ".m4a", ".mp4", ".webm", ".mkv"
        };

    private sealed class ConceptTreeNode : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Group nodes and nodes without a file get an empty label, which also collapses
        /// TypeLabelVisibility. Otherwise ".docx" becomes "DOCX". A null Extension falls back to
        /// the upper-cased Type, while an empty Extension yields "" and hides the label.
        /// </summary>
        public string TypeLabel => IsGroup || LibraryFile is null
            ? ""
            : LibraryFile.Extension?.TrimStart('.').ToUpperInvariant() ?? Type.ToUpperInvariant();

        public Visibility TypeLabelVisibility =>
            string.IsNullOrEmpty(TypeLabel) ? Visibility.Collapsed : Visibility.Visible;

        public string? SizeLabel { get; init; }

        public Visibility SizeLabelVisibility =>
            string.IsNullOrEmpty(SizeLabel) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// A new brush is created on every read. Type is matched case-sensitively here. Spreadsheet
        /// and SQLite share one colour, and any unlisted type gets the fallback colour.
        /// </summary>
        public Brush TypeBrush => Type switch
        {
            "Spreadsheet" => new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99)),
            "SQLite"      => new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99)),
            "Presentation"=> new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
            "Image"       => new SolidColorBrush(Color.FromRgb(0xF4, 0x72, 0xB6)),
            "Folder"      => new SolidColorBrush(Color.FromRgb(0xD2, 0xB4, 0x6A)),
            "Pdf"         => new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71)),
            "Audio"       => new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF)),
            "Video"       => new SolidColorBrush(Color.FromRgb(0xA7, 0x8B, 0xFA)),
            "Document"    => new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA)),
            _             => new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8))
        };

        public string Label { get; init; } = "";
        /// <summary>
        /// A node created without a Type is treated as "Document" by TypeBrush and the Glyph
        /// fallback.
        /// </summary>
        public string Type { get; init; } = "Document";
        public ObservableCollection<ConceptTreeNode> Children { get; } = new();

        public string Glyph
        {
            get
            {
                // Folder is tested first and case-insensitively, so a folder node gets the folder
                // glyph regardless of any file extension.
                if (string.Equals(Type, "Folder", StringComparison.OrdinalIgnoreCase))
                    return "\uE8B7";

                // The extension is trimmed and lower-cased, so ".JPG " still matches. A missing
                // file or extension gives "", which falls through to the Type switch and then to
                // the default glyph.
                var ext = LibraryFile?.Extension?.Trim().ToLowerInvariant() ?? "";
                return ext switch
                {
                    ".jpg" or ".jpeg" or ".jfif" or ".png" or ".gif" or ".bmp" or ".tif" or ".tiff"
                        or ".webp" or ".heic" or ".heif" or ".avif" or ".svg" or ".ico" => "\uE91B",
                    ".pdf" => "\uEA90",
                    ".epub" => "\uE82D",
                    ".xls" or ".xlsx" or ".ods" or ".csv" or ".sqlite" or ".db" => "\uE9F9",
                    ".ppt" or ".pptx" or ".odp" => "\uE8B0",
                    ".htm" or ".html" or ".mhtml" => "\uE774",
                    ".txt" or ".log" or ".md" or ".markdown" => "\uE8E9",
                    ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm" or ".wmv" => "\uE714",
                    ".mp3" or ".wav" or ".flac" or ".ogg" or ".m4a" => "\uE8D6",
                    ".zip" or ".7z" or ".rar" or ".gz" => "\uE7B8",
                    _ => Type switch
                    {
                        "Pdf" => "\uEA90",
                        "Spreadsheet" => "\uE9F9",
                        "Presentation" => "\uE8B0",
                        "Image" => "\uE91B",
                        "Audio" => "\uE8D6",
                        "Video" => "\uE714",
                        _ => "\uE7C3"
                    }
                };
            }
        }

        public bool IsGroup { get; init; }

        public OkfConceptInfo? Concept { get; init; }

        public string? ConceptId { get; init; }

        public LibraryIndexDocument? LibraryFile { get; init; }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Concept nodes start collapsed, because the field defaults to false.
        /// </summary>
        private bool _isExpanded;
        public FontWeight LabelWeight => IsGroup ? FontWeights.SemiBold : FontWeights.Normal;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        private bool _isMultiSelected;
        /// <summary>
        /// Multi-selection is kept on the node itself and notified, so bound templates can mark
        /// several nodes at once.
        /// </summary>
        public bool IsMultiSelected
        {
            get => _isMultiSelected;
            set
            {
                if (_isMultiSelected == value) return;
                _isMultiSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsMultiSelected)));
            }
        }
    }
}
