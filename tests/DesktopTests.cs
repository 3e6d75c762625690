using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static IxleVel.Tests.Harness;

namespace IxleVel.Tests;

public class DesktopTests
{
    /// <summary>
    /// A minimal HTML scene, used as the payload of most packages built below.
    /// </summary>
    static readonly byte[] Html = Encoding.UTF8.GetBytes("<p>scene</p>");

    /// <summary>
    /// Runs one timer step by calling the private Tick. It then waits for the refreshing flag to
    /// clear and for the queue to drain, so assertions see the state after any work that step
    /// started.
    /// </summary>
    static async Task Tick(Player player)
    {
        Call(player, "Tick");
        await Until(() => !Get<bool>(player, "refreshing"));
        await Idle(player);
    }

    [Fact]
    public void PlainLaunchPutsTheGoldenLineOnTheSurface()
    {
        // With no remembered choice, a plain launch must pick the built-in Golden Line work and
        // record its key.
        File.Delete(Selected);
        // A session file that cannot be deleted, as one held by a lingering browser helper.
        string held = Path.Combine(Directory.CreateDirectory(Path.Combine(Library.Data, "Session")).FullName, "held");
        File.WriteAllText(held, "");
        // chattr +i sets the Linux immutable flag, so the player's cleanup cannot delete the file.
        // The finally block clears the flag again so the file stays removable.
        System.Diagnostics.Process.Start("chattr", $"+i \"{held}\"")!.WaitForExit();
        try
        {
            WithPlayer("", async player =>
            {
                Assert.Same(Library.GoldenLine, Get<Work>(player, "current"));
                Assert.EndsWith(Path.Combine("GoldenLine", "desktop.html"), Shown(player));
                Assert.Equal("golden-line", File.ReadAllText(Selected));
                Assert.True(Get<LibraryWindow>(player, "collection").Visible);
                // Commands reach a running player through Enqueue. Here --capture must leave a
                // .json file in the Diagnostics folder.
                Call(player, "Enqueue", "--capture");
                await Idle(player);
                Assert.Contains(Directory.GetFiles(Path.Combine(Library.Data, "Diagnostics")), file => file.EndsWith(".json"));
            });
        }
        finally { System.Diagnostics.Process.Start("chattr", $"-i \"{held}\"")!.WaitForExit(); }
    }

    [Fact]
    public void OfflineFilesAreInstalledAppliedListedAndCaptured() => WithPlayer(OfflineFile("offline-html", Html), async player =>
    {
        var work = Get<Work>(player, "current");
        Assert.Equal(work.Key, File.ReadAllText(Selected));
        Assert.EndsWith(Path.Combine("Community", "index.html"), Shown(player));
        // The thumbnail is polled for rather than asserted, because it only appears some time
        // after the work is applied.
        await Until(() => File.Exists(Library.Thumbnail(work)));
        // A video package is shown through the same index.html, with the query "?video".
        Call(player, "Enqueue", OfflineFile("offline-video", Mp4, "video/mp4"));
        await Idle(player);
        Assert.EndsWith("index.html?video", Shown(player));
        using var window = Window(new StudioAccount());
        // Each row is title|creator|source. Package uses the id as the title, so the offline HTML
        // row reads "offline-html|Test Example|Offline edition".
        window.RefreshWorks(null);
        Assert.Contains("offline-html|Test Example|Offline edition", Rows(window));
        Assert.Contains("offline-video|Test Example|Offline edition", Rows(window));
    });

    [Fact]
    public async Task StartRestoresALocalOrLinkedWorkAndFallsBack()
    {
        var local = Library.Install(Package("restore-local", Html));
        var uri = Library.PackageUrl(Link("aurora-drift"));
        var linked = Library.Install(await Library.Fetch(uri), uri);
        // There are three cases. A plain key restores that installed work. "link:" plus a key
        // restores the linked work. An unknown key falls back to Golden Line. With --start, no
        // library window is created.
        foreach (var (key, expected) in new[] { (local.Key, local.Key), ("link:" + linked.Key, linked.Key), ("unknown", Library.GoldenLine.Key) })
        {
            File.WriteAllText(Selected, key);
            WithPlayer("--start", async player =>
            {
                Assert.Equal(expected, Get<Work>(player, "current").Key);
                Assert.Null(Get<LibraryWindow>(player, "collection"));
                await Task.CompletedTask;
            });
        }
        // After the restores, the linked work still carries the package URL it was installed from.
        Assert.Equal(uri, Library.Linked().Single(x => x.Key == linked.Key).RuntimeUrl);
        var account = new StudioAccount();
        await SignIn(account);
        // An "account:" selection only resolves while signed in. Signing out at the end restores
        // the guest state for later tests.
        File.WriteAllText(Selected, "account:harbor-rain");
        WithPlayer("--start", async player =>
        {
            Assert.Equal("harbor-rain", Get<Work>(player, "current").AccountSlug);
            await Task.CompletedTask;
        });
        await account.SignOut();
    }

    [Fact]
    public void TrayMenuActs()
    {
        File.Delete(Selected);
        WithPlayer("--start", async player =>
        {
            Call(player, "BuildMenu");
            var items = Get<ContextMenuStrip>(player, "menu").Items;
            // The empty text is the separator. Items[3] is Video mode, [4] Pause, [1] the Display
            // submenu and [6] Quit.
            Assert.Equal(new[] { "Open my library", "Display", "Artist and license", "Video mode", "Pause", "", "Quit" }, items.Cast<ToolStripItem>().Select(x => x.Text));
            Assert.True(items[3].Enabled);
            items[3].PerformClick();
            await Until(() => Shown(player).EndsWith("desktop.html?mode=video"));
            items[4].PerformClick();
            await Until(() => Get<DesktopSurface>(player, "surface").Paused);
            ((ToolStripMenuItem)items[1]).DropDownItems[0].PerformClick();
            Assert.Equal(Screen.PrimaryScreen.DeviceName, Get<string>(player, "display"));
            items[0].PerformClick();
            Assert.True(Get<LibraryWindow>(player, "collection").Visible);
            Call(player, "Enqueue", OfflineFile("tray-offline", Html));
            await Idle(player);
            Call(player, "BuildMenu");
            // After an offline HTML work is applied, the rebuilt menu disables Video mode.
            Assert.False(Get<ContextMenuStrip>(player, "menu").Items[3].Enabled);
            // Quit sets closing, so WithPlayer skips its own ExitThread.
            Get<ContextMenuStrip>(player, "menu").Items[6].PerformClick();
            Assert.True(Get<bool>(player, "closing"));
        });
    }

    [Fact]
    public void TimerReattachesRefreshesAndFallsBack() => WithPlayer(Link("paper-tide"), async player =>
    {
        var surface = Get<DesktopSurface>(player, "surface");
        // Calls the private Shell.SetParent with a zero parent to detach the surface. The next
        // Tick must give it a parent again.
        typeof(Shell).GetMethod("SetParent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { surface.Handle, IntPtr.Zero });
        await Tick(player);
        Assert.NotEqual(IntPtr.Zero, Shell.GetParent(Get<DesktopSurface>(player, "surface").Handle));
        var work = Get<Work>(player, "current");
        string hash = work.Hash;
        // Corrupts the hash and backdates lastOnline by six minutes, so the Tick re-fetches the
        // work. The original hash coming back shows the refresh happened.
        work.Hash = new string('0', 64);
        Set(player, "lastOnline", DateTime.UtcNow.AddMinutes(-6));
        await Tick(player);
        Assert.Equal(hash, Get<Work>(player, "current").Hash);
        // This package URL makes Fetch throw IOException (see StudioTests), so the refresh fails
        // and the player falls back to Golden Line.
        Get<Work>(player, "current").RuntimeUrl = new Uri(Site + "/wallpapers/community/ember-field/live/package");
        Set(player, "lastOnline", DateTime.UtcNow.AddMinutes(-6));
        await Tick(player);
        Assert.Same(Library.GoldenLine, Get<Work>(player, "current"));
    });

    [Fact]
    public void LibraryCommandsOpenTheWindowOnTheirTab() => WithPlayer("obvilia-studio://library/games", async player =>
    {
        var window = Get<LibraryWindow>(player, "collection");
        Assert.True(window.Visible);
        Assert.Equal(0, Get<TabControl>(window, "tabs").SelectedIndex);
        window.Hide();
        Call(player, "Enqueue", "--library");
        await Idle(player);
        Assert.True(window.Visible);
    });

    [Theory]
    [InlineData("runtime edition", "Wrong package edition for this installation method.")]
    [InlineData("offline link", "Wrong package edition for this installation method.")]
    [InlineData("checksum", "Wallpaper checksum did not match.")]
    [InlineData("base64 length", "Unsupported wallpaper payload.")]
    [InlineData("mp4", "Invalid MP4.")]
    public void InstallRefusesBadPackages(string fault, string message)
    {
        // Each fault is built from a valid package. "offline link" is a correct offline package
        // that is installed with a link URI. The base64 fault appends "====" to the data. The mp4
        // fault is 16 zero bytes, which lack the header that Harness.Mp4 has.
        byte[] package = fault switch
        {
            "runtime edition" => Package("bad", Html, edition: "runtime"),
            "checksum" => Package("bad", Html, change: (_, scene) => scene["sha256"] = new string('0', 64)),
            "base64 length" => Package("bad", Html, change: (_, scene) => scene["data"] += "===="),
            "mp4" => Package("bad", new byte[16], "video/mp4"),
            _ => Package("bad", Html),
        };
        var error = Assert.Throws<InvalidDataException>(() => Library.Install(package, fault == "offline link" ? new Uri(Site) : null));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task ReadLimitedStopsPastTheLimit()
    {
        // 26 MiB plus one byte is read, which is past the 25 MiB limit named in the message.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Library.ReadLimited(new MemoryStream(new byte[26 * 1024 * 1024 + 1])));
        Assert.Equal("Package exceeds 25 MiB.", error.Message);
    }

    [Fact]
    public void ExportedWorksImportAsThemselves()
    {
        // Re-importing the built-in work returns the same instance, not a copy.
        Assert.Same(Library.GoldenLine, Library.Install(Library.Export(Library.GoldenLine)));
        var work = Library.Install(Package("export-me", Html));
        Assert.Equal(work.Key, Library.Install(Library.Export(work)).Key);
        // Builds a legacy work by hand: a 64-character key, a scene.txt file and a work.json, with
        // no package behind it. Exporting and importing it keeps that key.
        string hash = work.Hash, key = new string('a', 64);
        var legacy = new Work { Key = key, Title = "Legacy", Creator = "Test Example", Rights = "CC0", Mime = "text/html", Hash = hash, Revision = "1" };
        Directory.CreateDirectory(Library.Folder(legacy));
        File.WriteAllBytes(Path.Combine(Library.Folder(legacy), "scene.txt"), Html);
        File.WriteAllText(Path.Combine(Library.Root, key, "work.json"), new JavaScriptSerializer().Serialize(legacy));
        Assert.Equal(key, Library.Install(Library.Export(legacy)).Key);
        // Moves the legacy folder under another 64-character name; any earlier copy is removed
        // first so reruns work. Installed then leaves that work out, because its folder name no
        // longer matches the key in its work.json.
        string renamed = Path.Combine(Library.Root, new string('b', 64));
        if (Directory.Exists(renamed)) Directory.Delete(renamed, true);
        Directory.Move(Path.Combine(Library.Root, key), renamed);
        Assert.DoesNotContain(Library.Installed(), x => x.Title == "Legacy");
    }
}
