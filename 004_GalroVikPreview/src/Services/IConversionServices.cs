using System.Windows.Documents;

namespace GalroVik.Preview.Services;

/// <summary>
/// Produces the snippet <see cref="FlowDocument"/> for one hit.
/// </summary>
internal interface ISearchSnippetSource
{
    FlowDocument CreateSnippetDocument();
}

/// <summary>Embeds queries and documents into float vectors.</summary>
internal interface ILibraryEmbedder
{
    /// <summary>
    /// Queries and documents use separate methods; documents also take the title.
    /// </summary>
    float[] EmbedQuery(string text);

    float[] EmbedDocument(string title, string text);
}
