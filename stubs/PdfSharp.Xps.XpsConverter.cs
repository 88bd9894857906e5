// Stand-in for PdfSharp.Xps (XpsConverter), a package no source here serves. It reads the XPS
// package's fixed pages and writes the text of their Glyphs (UnicodeString at OriginX/OriginY, through
// the Canvas/Glyphs RenderTransforms) to a PDF of the same page sizes with PdfPig's builder. Paths,
// images and the embedded fonts are not drawn; the text is set in Helvetica.
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Xml.Linq;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace PdfSharp.Xps;

public static class XpsConverter
{
    /// <summary>Converts the <paramref name="docIndex"/>-th fixed document of the XPS file to a PDF file.</summary>
    public static void Convert(string xpsFileName, string pdfFileName, int docIndex)
    {
        using var zip = ZipFile.OpenRead(xpsFileName);
        var sequence = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".fdseq", StringComparison.OrdinalIgnoreCase))
                       ?? throw new InvalidDataException("The XPS package has no fixed document sequence.");
        var document = Resolve(sequence.FullName, Load(zip, sequence.FullName).Root!
            .Elements().Where(e => e.Name.LocalName == "DocumentReference")
            .ElementAt(docIndex).Attribute("Source")!.Value);

        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var pageContent in Load(zip, document).Root!.Elements().Where(e => e.Name.LocalName == "PageContent"))
        {
            var page = Load(zip, Resolve(document, pageContent.Attribute("Source")!.Value)).Root!;
            var height = Number(page, "Height", 1056) * 0.75;
            var pdfPage = builder.AddPage(Number(page, "Width", 816) * 0.75, height);
            foreach (var glyphs in page.Descendants().Where(e => e.Name.LocalName == "Glyphs"))
            {
                var text = (string?)glyphs.Attribute("UnicodeString");
                if (string.IsNullOrWhiteSpace(text))
                    continue;
                if (text.StartsWith("{}", StringComparison.Ordinal))
                    text = text[2..];

                var transform = glyphs.AncestorsAndSelf().Aggregate(Matrix3x2.Identity,
                    (m, e) => m * ParseMatrix((string?)e.Attribute("RenderTransform")));
                var origin = Vector2.Transform(
                    new Vector2((float)Number(glyphs, "OriginX", 0), (float)Number(glyphs, "OriginY", 0)), transform);
                var size = Number(glyphs, "FontRenderingEmSize", 12) * Math.Abs(transform.M22) * 0.75;
                var position = new PdfPoint(origin.X * 0.75, height - origin.Y * 0.75);
                try
                {
                    pdfPage.AddText(text, size, position, font);
                }
                catch (Exception)
                {
                    // Characters Helvetica's encoding lacks become '?'.
                    pdfPage.AddText(new string(text.Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray()), size, position, font);
                }
            }
        }

        File.WriteAllBytes(pdfFileName, builder.Build());
    }

    private static XDocument Load(ZipArchive zip, string part)
    {
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals(part, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException($"The XPS package has no part '{part}'.");
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>Resolves a part reference (absolute, or relative to the referring part) to a zip entry name.</summary>
    private static string Resolve(string fromPart, string source) =>
        Uri.UnescapeDataString(new Uri(new Uri("http://package/" + fromPart), source).AbsolutePath).TrimStart('/');

    private static double Number(XElement element, string name, double fallback) =>
        double.TryParse((string?)element.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;

    private static Matrix3x2 ParseMatrix(string? value)
    {
        var parts = value?.Split(',', ' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts is not { Length: 6 })
            return Matrix3x2.Identity;
        var m = parts.Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        return new Matrix3x2(m[0], m[1], m[2], m[3], m[4], m[5]);
    }
}
