/*
 * Two records describe a titled timeline made of bars, each pairing a label with a count.
 */
namespace GalroVik.Preview.Services;

internal sealed record LibraryTimelineBar(string Label, int Count);
internal sealed record LibraryTimeline(string Title, IReadOnlyList<LibraryTimelineBar> Bars);
