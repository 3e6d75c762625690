using System.IO;
using System.Threading.Tasks;
using Xunit;
using static IxleVel.Tests.Harness;

namespace IxleVel.Tests;

public class DesktopTests
{
    [Fact]
    public void PlainLaunchPutsTheGoldenLineOnTheSurface()
    {
        File.Delete(Selected);
        WithPlayer("", async player =>
        {
            Assert.Same(Library.Train, Get<Work>(player, "current"));
            Assert.EndsWith(Path.Combine("GoldenLine", "desktop.html"), Shown(player));
            Assert.Equal("golden-line", File.ReadAllText(Selected));
            Assert.True(Get<LibraryWindow>(player, "collection").Visible);
            await Task.CompletedTask;
        });
    }
}
