namespace GalroVik.Preview.Services;

/// <summary>Nodes, edges and counts of the concept graph.</summary>
internal sealed class OkfGraphModel
{
    public List<OkfGraphNode> Nodes { get; } = [];
    public List<OkfGraphEdge> Edges { get; } = [];
    /// <summary>
    /// These counts are set separately and are not derived from Nodes or Edges here.
    /// </summary>
    public int ConceptCount { get; set; }
    public int EdgeCount { get; set; }
    public int OrphanCount { get; set; }
}
