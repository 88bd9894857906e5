/*
 * Checks two conversion status texts: index 1 of the two-format list names DOCX as pass 2 of 2,
 * plus the starting line.
 */
using JalmeTra.Core.Conversion;
using Xunit;

namespace Program.Tests;

public class LiveStatusTests
{
    [Fact]
    public void ForCurrentFormat_names_the_pass_after_those_completed()
    {
        Assert.Equal("Converting DOCX files now (2 of 2 formats)",
            ConversionLiveStatus.ForCurrentFormat(new[] { "PDF", "DOCX" }, 1, ""));
        Assert.Equal("Starting conversion…", ConversionLiveStatus.Starting(0));
    }
}
