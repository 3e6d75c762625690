/*
 * Covers studio features: applying a wallpaper from a studio link, account sign-in and sign-out
 * with the Generation counter, catalog paging and applying from the library window, the product
 * feed and entitlements, the rules PackageUrl applies to links, Fetch errors, and the sealed files
 * that remember linked works. Most calls go to the test server at Site. Tests that sign in sign
 * out again, because a new StudioAccount picks up an earlier sign-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static IxleVel.Tests.Harness;

namespace IxleVel.Tests;

public class StudioTests
{
    [Fact]
    public void StudioLinkIsInstalledRememberedAndListed() => WithPlayer(Link("aurora-drift"), async player =>
    {
        var work = Get<Work>(player, "current");
        // The link's /live page becomes the /live/package URL. The selection is stored as "link:"
        // plus the work key.
        Assert.Equal(new Uri(Site + "/wallpapers/community/aurora-drift/live/package"), work.RuntimeUrl);
        Assert.Equal("link:" + work.Key, File.ReadAllText(Selected));
        using var window = Window(new StudioAccount());
        window.RefreshWorks(work);
        Assert.Contains("Aurora Drift|Ilse Example|Studio link", Rows(window));
    });

    [Fact]
    public void AccountSignsInShowsItsBalanceAndSignsOutAtOnce() => Ui(async () =>
    {
        var account = new StudioAccount();
        await SignIn(account);
        // An account created after the sign-in is already Connected, so the sign-in outlives the
        // object that made it.
        var kept = new StudioAccount();
        Assert.True(kept.Connected);
        using var window = Window(account);
        await (Task)Call(window, "RefreshStudio")!;
        Assert.Equal("Mina Example", Get<Label>(window, "identity").Text);
        Assert.Equal("0 Dot", Get<Label>(window, "dotBalance").Text);
        int generation = account.Generation;
        // ToggleAccount is not awaited yet. The checks below show the account disconnected, its
        // Generation moved on by one and the label reset before the sign-out Task finishes.
        var signingOut = (Task)Call(window, "ToggleAccount")!;
        Assert.False(account.Connected);
        Assert.Equal(generation + 1, account.Generation);
        Assert.Equal("Guest", Get<Label>(window, "identity").Text);
        await signingOut;
        // After the sign-out, kept's Profile call returns null. kept then reports disconnected,
        // with its own Generation at 1.
        Assert.Null(await kept.Profile(CancellationToken.None));
        Assert.False(kept.Connected);
        Assert.Equal(1, kept.Generation);
    });

    [Fact]
    public void SignInMovesTheGenerationOnAndAnExpiredCodeFails() => Ui(async () =>
    {
        var account = new StudioAccount();
        int generation = account.Generation;
        await SignIn(account);
        Assert.Equal(generation + 1, account.Generation);
        // An unknown device code must fail with an InvalidOperationException or a subtype. With
        // interval 0 and expires_in 5, it cannot stall the test for long.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => account.Complete(new Pairing { device_code = "unknown", interval = 0, expires_in = 5 }, CancellationToken.None));
        await account.SignOut();
    });

    [Fact]
    public void CatalogPagesAndApplyByLinkOrThroughTheAccount() => WithPlayer("--library", async player =>
    {
        var window = Get<LibraryWindow>(player, "collection");
        window.SelectSection("wallpapers");
        await Until(() => Rows(window).Contains("Night Orchard|Ari Example|120 Dot"));
        Assert.Contains("Aurora Drift|Ilse Example|Free", Rows(window));
        // Waits until the last row has a thumbnail index, so the first page is fully loaded before
        // the next one is requested.
        await Until(() => Get<ListView>(window, "items").Items.Cast<ListViewItem>().Last().ImageIndex >= 0);
        await (Task)Call(window, "LoadNext")!;
        Assert.Contains("Ember Field|Kai Example|80 Dot", Rows(window));
        // The more button hides once the second page is loaded.
        Assert.False(Get<Button>(window, "more").Visible);
        // A free wallpaper applies through its studio link, so the work gets the package URL.
        Pick(window, "Paper Tide");
        Call(window, "ActivateSelected");
        await Idle(player);
        Assert.Equal(new Uri(Site + "/wallpapers/community/paper-tide/live/package"), Get<Work>(player, "current").RuntimeUrl);
        var account = Get<StudioAccount>(player, "account");
        await SignIn(account);
        // A paid wallpaper applies through the signed-in account. It is stored as "account:" plus
        // its slug, and here it is an MP4.
        Pick(window, "Harbor Rain");
        Call(window, "ActivateSelected");
        await Idle(player);
        Assert.Equal("account:harbor-rain", File.ReadAllText(Selected));
        Assert.Equal("video/mp4", Get<Work>(player, "current").Mime);
        // Signing out drops the account work, and the player returns to Golden Line.
        Call(window, "ToggleAccount");
        await Idle(player);
        Assert.Same(Library.GoldenLine, Get<Work>(player, "current"));
    });

    [Fact]
    public void ProductFeedArrivesAndPurchasesShowOnlyWhenGranted() => Ui(async () =>
    {
        using var games = new CatalogView("game", _ => { });
        games.UpdateCatalog((await StudioAccount.Products(CancellationToken.None)).products);
        // The feed replaces the embedded games with three slugs, in feed order. The first one
        // carries three platform links.
        Assert.Equal(new[] { "lantern-keep", "tidewater-rally", "comet-courier" }, Get<CatalogEntry[]>(games, "catalog").Where(x => x.kind == "game").Select(x => x.slug));
        Assert.Equal(3, Get<CatalogEntry[]>(games, "catalog")[0].platformLinks.Length);
        Get<CheckBox>(games, "ownedOnly").Checked = true;
        var account = new StudioAccount();
        await SignIn(account);
        games.ShowAccount(await account.Profile(CancellationToken.None));
        // Signed in with no purchases, the owned-only filter shows this message card. After the
        // grant, the purchased game's name is the card's second control.
        Assert.Equal("No purchases in this category.", Get<FlowLayoutPanel>(games, "cards").Controls[0].Text);
        await Grant(account, "game", "comet-courier");
        games.ShowAccount(await account.Profile(CancellationToken.None));
        Assert.Equal("Comet Courier", Get<FlowLayoutPanel>(games, "cards").Controls[0].Controls[1].Text);
        await account.SignOut();
    });

    /// <summary>
    /// Accepted links are https on the Site host with no port or user info, pointing at
    /// /wallpapers/community/&lt;slug&gt;/live or /wallpapers/display/&lt;id&gt;. The display
    /// link's query is dropped and /package is appended. Every other case must throw. These include
    /// another section, another host, http, a port, user info, a fragment or extra parameter in or
    /// after the url, user info on the apply link, and an apply host other than "apply".
    /// </summary>
    [Theory]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fcommunity%2Fa-b_1%2Flive", "/wallpapers/community/a-b_1/live/package")]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fdisplay%2Fabcd1234%3Fx%3D1", "/wallpapers/display/abcd1234/package")]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fdisplay%2Fabc", null)]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fother%2Fa%2Flive", null)]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fother.example%2Fwallpapers%2Fcommunity%2Fa%2Flive", null)]
    [InlineData("ixlevel://apply?url=http%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fcommunity%2Fa%2Flive", null)]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fstudio.obvilia.example%3A8443%2Fwallpapers%2Fcommunity%2Fa%2Flive", null)]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fme%40studio.obvilia.example%2Fwallpapers%2Fcommunity%2Fa%2Flive", null)]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fcommunity%2Fa%2Flive%23top", null)]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fcommunity%2Fa%2Flive&more=1", null)]
    [InlineData("ixlevel://apply?url=https%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fcommunity%2Fa%2Flive#top", null)]
    [InlineData("ixlevel://me@apply?url=https%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fcommunity%2Fa%2Flive", null)]
    [InlineData("ixlevel://other?url=https%3A%2F%2Fstudio.obvilia.example%2Fwallpapers%2Fcommunity%2Fa%2Flive", null)]
    public void PackageUrlTakesOnlyStudioWallpaperLinks(string link, string? path)
    {
        if (path == null) Assert.Throws<InvalidDataException>(() => Library.PackageUrl(link));
        else Assert.Equal(Site + path, Library.PackageUrl(link).AbsoluteUri);
    }

    [Fact]
    public async Task FetchRefusesOtherContentAndErrors()
    {
        // An address that answers with something other than a wallpaper is refused with this
        // message. The ember-field package address answers with an error, giving IOException.
        var wrong = await Assert.ThrowsAsync<InvalidDataException>(() => Library.Fetch(new Uri(Site + "/api/products")));
        Assert.Equal("Unexpected wallpaper format.", wrong.Message);
        await Assert.ThrowsAsync<IOException>(() => Library.Fetch(new Uri(Site + "/wallpapers/community/ember-field/live/package")));
    }

    [Fact]
    public async Task RememberedLinksComeBackEncryptedAndTamperedOnesAreSkipped()
    {
        var uri = Library.PackageUrl(Link("paper-tide"));
        var work = Library.Install(await Library.Fetch(uri), uri);
        // Each linked work is remembered in StudioLinks as its key plus ".bin".
        string links = Path.Combine(Library.Data, "StudioLinks"), file = Path.Combine(links, work.Key + ".bin");
        Assert.Equal(uri, Library.Linked().Single(x => x.Key == work.Key).RuntimeUrl);
        // The slug does not appear in the file's UTF-8 text, so the URL is not stored in plain
        // text.
        Assert.DoesNotContain("paper-tide", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        var sealedBytes = File.ReadAllBytes(file);
        // A copy of a valid file under another key's name must not be accepted either.
        File.WriteAllBytes(Path.Combine(links, new string('0', 64) + ".bin"), sealedBytes);
        // Flipping one byte in the middle must make Linked skip the file rather than throw.
        sealedBytes[sealedBytes.Length / 2] ^= 0x55;
        File.WriteAllBytes(file, sealedBytes);
        Assert.DoesNotContain(Library.Linked(), x => x.Key == work.Key || x.Key == new string('0', 64));
        // Only the copy is removed. The tampered original stays on disk.
        File.Delete(Path.Combine(links, new string('0', 64) + ".bin"));
    }
}
