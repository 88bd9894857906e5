namespace GalroVik.Preview.Services;

/// <summary>Where the user left a graph node; a pinned node stays there when the graph settles.</summary>
internal sealed record GraphNodeLayout(double X, double Y, bool Pinned);
