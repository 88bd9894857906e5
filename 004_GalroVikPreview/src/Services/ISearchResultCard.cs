/*
 * Exposes a result's body, passage-display switch and library name as read-only properties.
 */
using System.Windows.Controls;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Services;

internal interface ISearchResultCard
{
    SearchResultBody Body { get; }
    bool ShowTextPassages { get; }
    string LibraryName { get; }
}
