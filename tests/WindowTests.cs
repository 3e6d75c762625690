/*
 * Checks the library window's memory of its last tab, and CatalogView's game cards. These tests
 * cover the embedded catalog, the owned-only filter against account entitlements, how an updated
 * feed merges with the embedded links, and which store links become working buttons. Views are
 * built directly on the UI loop, without a Player.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static IxleVel.Tests.Harness;

namespace IxleVel.Tests;

public class WindowTests
{
    static readonly string TabFile = Path.Combine(Library.Data, "studio-tab.txt");

    [Fact]
    public void WindowOpensOnWallpapersThenOnTheTabLastUsed() => Ui(async () =>
    {
        // An unrecognised saved value makes the window open on tab 2, the wallpapers tab.
        File.WriteAllText(TabFile, "stale");
        using (var window = Window(new StudioAccount()))
        {
            window.Show();
            window.RefreshWorks(null);
            Assert.Equal(2, Get<TabControl>(window, "tabs").SelectedIndex);
            Assert.Contains("The Golden Line|Robin Example (nightowl)|Included", Rows(window));
            Get<TabControl>(window, "tabs").SelectedIndex = 0;
        }
        // Selecting tab 0 and disposing the window writes "games", and the next window opens on
        // that tab.
        Assert.Equal("games", File.ReadAllText(TabFile));
        using (var window = Window(new StudioAccount())) Assert.Equal(0, Get<TabControl>(window, "tabs").SelectedIndex);
        await Task.CompletedTask;
    });

    static Control[] Cards(CatalogView view) => Get<FlowLayoutPanel>(view, "cards").Controls.Cast<Control>().ToArray();
    /// <summary>
    /// Collects each card child's Text plus the AccessibleName of that child's own controls. The
    /// platform buttons carry those names.
    /// </summary>
    static string[] Texts(Control card) => card.Controls.Cast<Control>().SelectMany(c => new[] { c.Text }.Concat(c.Controls.Cast<Control>().Select(b => b.AccessibleName))).ToArray();

    [Fact]
    public void GamesTabShowsTheEmbeddedCatalogAndPurchasesNeedSignIn() => Ui(async () =>
    {
        using var games = new CatalogView("game", _ => { });
        var lantern = Texts(Cards(games).First(card => Texts(card).Contains("Lantern Keep")));
        Assert.Equal(2, Cards(games).Length);
        Assert.Contains("Puzzle", lantern);
        Assert.Contains("Lantern Keep · App Store", lantern);
        // A platform without a usable link still gets a button, with "Coming soon" added to its
        // name.
        Assert.Contains("Lantern Keep · Google Play · Coming soon", lantern);
        Get<CheckBox>(games, "ownedOnly").Checked = true;
        // With owned-only checked and no profile, the single card asks the user to sign in.
        Assert.Equal("Sign in to see your purchases.", Cards(games).Single().Text);
        await Task.CompletedTask;
    });

    [Fact]
    public void PurchasesNeedAnActiveEntitlementOfTheSameKindAndSlug() => Ui(async () =>
    {
        using var games = new CatalogView("game", _ => { });
        Get<CheckBox>(games, "ownedOnly").Checked = true;
        Ownership Owns(string kind, string slug, bool active) => new() { kind = kind, slug = slug, active = active };
        // None of these counts: one is inactive, one is the wrong kind with the right slug, and
        // one is the right kind with another slug.
        games.ShowAccount(new StudioProfile { entitlements = new[] { Owns("game", "lantern-keep", false), Owns("app", "lantern-keep", true), Owns("game", "other", true) } });
        Assert.Equal("No purchases in this category.", Cards(games).Single().Text);
        // A purchased game's card adds "Purchased" after its genre.
        games.ShowAccount(new StudioProfile { entitlements = new[] { Owns("game", "tidewater-rally", true) } });
        Assert.Contains("Racing · Purchased", Texts(Cards(games).Single()));
        await Task.CompletedTask;
    });

    [Fact]
    public void UpdatedEntriesWithoutLinksKeepTheEmbeddedOnes() => Ui(async () =>
    {
        using var games = new CatalogView("game", _ => { });
        games.UpdateCatalog(new[] { new CatalogEntry { slug = "lantern-keep", kind = "game", name = "Lantern Keep" }, new CatalogEntry { slug = "new-one", kind = "game", name = "New One" } });
        var catalog = Get<CatalogEntry[]>(games, "catalog");
        // An updated entry that has no links keeps the three embedded ones. A new entry without
        // links keeps null.
        Assert.Equal(3, catalog[0].platformLinks.Length);
        Assert.Null(catalog[1].platformLinks);
        await Task.CompletedTask;
    });

    /// <summary>
    /// A link counts only over https, with no port or user info, and on a host that belongs to the
    /// platform. An Apple host is refused for android, and a null url gives Coming soon. The web
    /// platform accepts this other host here.
    /// </summary>
    [Theory]
    [InlineData("ios", "https://apps.apple.com/app/x", true)]
    [InlineData("ios", "http://apps.apple.com/app/x", false)]
    [InlineData("ios", "https://apps.apple.com:8443/app/x", false)]
    [InlineData("ios", "https://someone@apps.apple.com/app/x", false)]
    [InlineData("android", "https://apps.apple.com/app/x", false)]
    [InlineData("steam", null, false)]
    [InlineData("web", "https://play.example.org/x", true)]
    public void StoreLinksMustBeHttpsOnThePlatformsOwnHost(string platform, string? url, bool linked) => Ui(async () =>
    {
        using var tips = new ToolTip();
        using var button = new CatalogPlatformLink { platform = platform, url = url }.CreateButton("Game", _ => { }, tips);
        Assert.Equal(!linked, button.AccessibleName.EndsWith("Coming soon"));
        await Task.CompletedTask;
    });

    [Fact]
    public void RelativeStoreLinksOpenOnTheStudioSiteAndUnknownPlatformsAreDropped() => Ui(async () =>
    {
        using var tips = new ToolTip();
        string? opened = null;
        // An unknown platform gets no button at all.
        Assert.Null(new CatalogPlatformLink { platform = "switch", url = "https://x.example/" }.CreateButton("Game", _ => { }, tips));
        // A relative url is resolved against Site, so "/play/game" opens Site + "/play/game".
        using var button = new CatalogPlatformLink { platform = "web", url = "/play/game" }.CreateButton("Game", url => opened = url, tips);
        button.PerformClick();
        Assert.Equal(Site + "/play/game", opened);
        await Task.CompletedTask;
    });

    /// <summary>
    /// Starts the program as a separate process with --check-runtime and expects exit code 0.
    /// </summary>
    [Fact]
    public void CheckRuntimeAnswersWithItsExitCode() => Assert.Equal(0, Run("--check-runtime"));
}
