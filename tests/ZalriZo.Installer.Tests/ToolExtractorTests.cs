using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Tests;

/// <summary>The start: App extracts the embedded tools, lists ToolDir, and cleans it up on exit.</summary>
[Collection(nameof(ToolExtractor))]
public class ToolExtractorTests
{
    [Fact]
    public void ExtractAll_WritesEachEmbeddedToolUnderItsName_AndCleanupRemovesThem()
    {
        ToolExtractor.ExtractAll();

        Assert.Equal("embedded tool probe", File.ReadAllText(ToolExtractor.GetPath("probe.txt")).Trim());
        Assert.Contains(ToolExtractor.GetPath("probe.txt"), Directory.GetFiles(ToolExtractor.ToolDir));

        ToolExtractor.Cleanup();
        Assert.False(Directory.Exists(ToolExtractor.ToolDir));
    }
}
