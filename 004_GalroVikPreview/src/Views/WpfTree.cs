using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace GalroVik.Preview.Views;

/// <summary>Walks up the element tree, through visual parents and, for content elements, logical ones.</summary>
internal static class WpfTree
{
    public static DependencyObject? GetParent(DependencyObject? child) => child switch
    {
        null => null,
        Visual or Visual3D => VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child),
        _ => LogicalTreeHelper.GetParent(child),
    };

    public static T? FindAncestor<T>(DependencyObject? child) where T : DependencyObject
    {
        for (var current = child; current != null; current = GetParent(current))
        {
            if (current is T match)
                return match;
        }
        return null;
    }
}
