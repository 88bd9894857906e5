namespace GalroVik.Preview.Services;

/// <summary>
/// One bucket of the pre-scan breakdown: a label (for example an extension) and
/// how many seen files fell into it.
/// </summary>
public sealed record ConvertibleFileCount(string Label, int Count);
