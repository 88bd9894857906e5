using JalmeTra.Core.Conversion;
using Xunit;

namespace Program.Tests.Core;

public class PipelineTests
{
    [Fact]
    public void App_mode_names_save_as_the_names_settings_read_back()
    {
        // 001 saves ToString() of its own names and reads back the stored ones.
        Assert.Equal("InPlaceAlongside", OutputMode.Alongside.ToString());
        Assert.Equal("InPlaceReplace", OutputMode.Replace.ToString());
        Assert.Equal("MirrorStructure", OutputMode.Mirror.ToString());
        Assert.Equal("AutoRename", ConflictResolution.Rename.ToString());
    }
}
