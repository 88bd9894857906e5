/*
 * Writes a LibreOffice user profile made of one registrymodifications.xcu file. The file sets
 * print options, can turn on embedding of the standard PDF fonts, and adds font replacement rules.
 * WriteProfile gets the XML as a string from BuildRegistryModifications, which appends fixed
 * blocks and one item per usable rule, then writes it into the profile's user folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalmeTra.Core.Conversion;

public static class LibreOfficeProfileWriter
{
    public static void WriteProfile(string profileDirectory, IReadOnlyList<FontMappingEntry>? fontMappings, bool embedStandardFonts = false)
    {
        var userDir = Path.Combine(profileDirectory, "user");
        // CreateDirectory does nothing if the folder already exists, so a profile can be written
        // again in place.
        Directory.CreateDirectory(userDir);
        var registryPath = Path.Combine(userDir, "registrymodifications.xcu");
        var xml = BuildRegistryModifications(fontMappings, embedStandardFonts);
        // The whole file is overwritten, so any settings it held before are lost.
        File.WriteAllText(registryPath, xml, Encoding.UTF8);
    }

    private static string BuildRegistryModifications(IReadOnlyList<FontMappingEntry>? fontMappings, bool embedStandardFonts)
    {
        var sb = new StringBuilder();
        // The opening block is always written: it reduces transparency when printing and keeps
        // printing from marking the document as modified.
        sb.AppendLine("""
            <?xml version="1.0" encoding="UTF-8"?>
            <oor:items xmlns:oor="http://openoffice.org/2001/registry"
                       xmlns:xs="http://www.w3.org/2001/XMLSchema"
                       xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
              <item oor:path="/org.openoffice.Office.Common/Print/Option">
                <prop oor:name="ReduceTransparency" oor:op="fuse"><value>true</value></prop>
              </item>
              <item oor:path="/org.openoffice.Office.Common/Print">
                <prop oor:name="PrintingModifiesDocument" oor:op="fuse"><value>false</value></prop>
              </item>
            """);

        // PDF export then embeds the standard 14 fonts as well.
        if (embedStandardFonts)
        {
            sb.AppendLine("""
              <item oor:path="/org.openoffice.Office.Common/Filter/PDF/Export">
                <prop oor:name="EmbedStandardFonts" oor:op="fuse"><value>true</value></prop>
              </item>
              """);
        }

        // Replacement is switched on whenever the list has entries, even if every rule is later
        // skipped as blank.
        if (fontMappings is { Count: > 0 })
        {
            sb.AppendLine("""
              <item oor:path="/org.openoffice.Office.Common/Font/Substitution">
                <prop oor:name="Replacement" oor:op="fuse"><value>true</value></prop>
              </item>
              """);

            // Each rule is one FontReplacement node of the FontPairs set, named "_0", "_1", ...
            // as LibreOffice names them itself.
            var node = 0;
            foreach (var mapping in fontMappings)
            {
                // A rule that is blank on either side uses no node number, so for three rules with
                // the second one blank the nodes are _0 and _1.
                if (string.IsNullOrWhiteSpace(mapping.SourceFont) || string.IsNullOrWhiteSpace(mapping.TargetFont))
                    continue;

                // Names are escaped because they go into element text; "A&B" becomes "A&amp;B".
                var source = EscapeXml(mapping.SourceFont.Trim());
                var target = EscapeXml(mapping.TargetFont.Trim());
                // Always is true and OnScreenOnly is false, so the substitution is not limited to
                // screen display.
                sb.AppendLine($"""
              <item oor:path="/org.openoffice.Office.Common/Font/Substitution/FontPairs">
                <node oor:name="_{node++}" oor:op="replace">
                  <prop oor:name="ReplaceFont" oor:op="fuse"><value>{source}</value></prop>
                  <prop oor:name="SubstituteFont" oor:op="fuse"><value>{target}</value></prop>
                  <prop oor:name="Always" oor:op="fuse"><value>true</value></prop>
                  <prop oor:name="OnScreenOnly" oor:op="fuse"><value>false</value></prop>
                </node>
              </item>
              """);
            }
        }

        sb.AppendLine("</oor:items>");
        return sb.ToString();
    }

    /// <summary>
    /// Escape turns &lt;, &gt;, &amp;, quotes and apostrophes into entities; the ?? fallback only
    /// matters if it returns null.
    /// </summary>
    private static string EscapeXml(string value) =>
        System.Security.SecurityElement.Escape(value) ?? value;
}
