/*
 * Holds options for a graph view: a focus file id, a local-mode flag and per-node layouts.
 */
using System.Collections.Generic;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

internal sealed class KnowledgeMapGraphViewOptions
{
    public string FocusFileId { get; set; }

    public bool StartInLocalMode { get; set; }

    public Dictionary<string, GraphNodeLayout> Layouts { get; set; }
}
