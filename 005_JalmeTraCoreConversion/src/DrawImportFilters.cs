/*
 * Maps a file's extension, ignoring case, to an import-filter name for the draw-component PDF
 * import; an unknown, empty or missing extension yields null.
 */
namespace JalmeTra.Core.Conversion;

using System.IO;

/// <summary>
/// LibreOffice import-filter names for Draw-component formats (draw_pdf_import).
/// </summary>
internal static class DrawImportFilters
{
    /// <summary>
    /// Keys include the leading dot because Path.GetExtension returns the extension with its dot.
    /// Several extensions share one filter name, and the comparer makes ".VSD" and ".vsd" the same
    /// key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ByExtension = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".wpg"] = "WordPerfect Graphics",
        [".wgp"] = "WordPerfect Graphics",
        [".vsd"] = "Visio Document",
        [".vsdx"] = "Visio Document",
        [".vdx"] = "Visio Document",
        [".vsdm"] = "Visio Document",
        [".vstx"] = "Visio Document",
        [".cdr"] = "Corel Draw Document",
        [".cmx"] = "Corel Presentation Exchange",
        [".pub"] = "Publisher Document",
        [".dxf"] = "DXF - AutoCAD Interchange",
        [".eps"] = "EPS - Encapsulated PostScript",
        [".emf"] = "EMF - MS Windows Metafile",
        [".wmf"] = "WMF - MS Windows Metafile",
        [".emz"] = "EMZ - Compressed MS Windows Metafile",
        [".wmz"] = "WMZ - Compressed MS Windows Metafile",
        [".cgm"] = "CGM - Computer Graphics Metafile",
        [".p65"] = "PageMaker Document",
        [".pm"] = "PageMaker Document",
        [".pm6"] = "PageMaker Document",
        [".evtarel"] = "PageMaker Document",
        [".qxd"] = "QXP Document",
        [".qxt"] = "QXP Document",
        [".zmf"] = "ZMF Document",
        [".fh"] = "Freehand Document",
        [".fh1"] = "Freehand Document",
        [".fh2"] = "Freehand Document",
        [".fh3"] = "Freehand Document",
        [".fh4"] = "Freehand Document",
        [".fh5"] = "Freehand Document",
        [".fh6"] = "Freehand Document",
        [".fh7"] = "Freehand Document",
        [".fh8"] = "Freehand Document",
        [".fh9"] = "Freehand Document",
        [".fh10"] = "Freehand Document",
        [".fh11"] = "Freehand Document",
        [".sda"] = "StarOffice_Drawing",
        [".sxd"] = "StarOffice XML (Draw)",
    };

    /// <summary>
    /// When the source is a known Draw-component format, returns an ImportFilterName
    /// for the LibreOffice draw_pdf_import UNO filter. Returns null otherwise.
    /// </summary>
    public static string? GetImportFilter(string path)
    {
        // Only the last extension counts: "plan.vsd.bak" gives ".bak", which has no entry and
        // returns null.
        var ext = Path.GetExtension(path);
        // A null path gives a null extension and a name with no extension gives an empty one; both
        // return null here without a lookup.
        if (string.IsNullOrEmpty(ext))
        {
            return null;
        }

        return ByExtension.TryGetValue(ext, out var filter) ? filter : null;
    }
}
