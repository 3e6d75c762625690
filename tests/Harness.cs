/*
 * Shared test support. Every test body runs on one background STA thread with a WinForms message
 * loop. Players are created and ended around each body, and private fields and methods are reached
 * by reflection. The helpers also run the studio sign-in against the Site test server, grant
 * purchases there, build package bytes and apply links, and start the program as a separate
 * process. The assembly attribute turns off parallel tests, because all tests share the message
 * loop, the library data folder and selected.txt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleVel.Tests;

/// <summary>Runs test bodies on a WinForms message loop, and reaches the program's private state.</summary>
static class Harness
{
    public const string Site = "https://studio.obvilia.example";
    /// <summary>
    /// Creating Library.Data here lets tests write selected.txt before any Player has run.
    /// </summary>
    public static readonly string Selected = Path.Combine(Directory.CreateDirectory(Library.Data).FullName, "selected.txt");

    /// <summary>
    /// One message loop for the whole run: under Mono, WinForms posts to the first UI thread only.
    /// </summary>
    static readonly Lazy<SynchronizationContext> Loop = new(() =>
    {
        // The context is assigned on the new thread. ready.Wait makes sure it is set before the
        // Lazy returns it.
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
            ready.Set();
            // Application.Run with no form keeps the loop alive until the process ends.
            // IsBackground keeps this thread from holding the test run open.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    public static void Ui(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // The body runs on the loop thread, and its exception is handed to done. That way a
        // failure surfaces on the test thread, wrapped in an AggregateException by Wait.
        Loop.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(90)), "the UI test did not finish");
    }

    /// <summary>Makes a Player as Program.Main does, and ends it after the body.</summary>
    public static void WithPlayer(string command, Func<Player, Task> body) => Ui(async () =>
    {
        var player = new Player(command);
        // Idle comes first, so the body starts only after the startup commands have been
        // processed. The player is ended with ExitThread unless the body already quit it through
        // the menu.
        try { await Idle(player); await body(player); }
        finally { if (!Get<bool>(player, "closing")) player.ExitThread(); }
    });

    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        // Checks done before each 100 ms pause, so a condition that is already true returns at
        // once. Otherwise the assertion fails once the default 20 seconds have passed.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
    }

    public static async Task Idle(Player player)
    {
        // The short delay comes before polling the private queue Task until it completes.
        await Task.Delay(50);
        await Until(() => Get<Task>(player, "queue").IsCompleted);
    }

    /// <summary>
    /// Looks up only instance non-public fields of the runtime type, so private fields of a base
    /// class are not found. A missing name gives a NullReferenceException.
    /// </summary>
    public static T Get<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target);

    public static void Set(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(target, value);

    /// <summary>
    /// Public or non-public instance methods are found. An async method returns its Task, which
    /// tests cast and await.
    /// </summary>
    public static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.Invoke(target, args);

    public static string Shown(Player player) =>
        Get<Microsoft.Web.WebView2.WinForms.WebView2>(Get<DesktopSurface>(player, "surface"), "browser").Text;

    public static LibraryWindow Window(StudioAccount account, Action<string>? openFile = null, Action<string>? chooseOwned = null) =>
        new(SystemIcons.Application, _ => { }, openFile ?? (_ => { }), account, chooseOwned ?? (_ => { }), () => { });

    /// <summary>
    /// Joins each row's subitem texts with "|", for example "Night Orchard|Ari Example|120 Dot".
    /// </summary>
    public static string[] Rows(LibraryWindow window) =>
        Get<ListView>(window, "items").Items.Cast<ListViewItem>().Select(row => string.Join("|", row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text))).ToArray();

    public static void Pick(LibraryWindow window, string title)
    {
        var items = Get<ListView>(window, "items");
        items.SelectedItems.Clear();
        // The last row with that title is selected. Last throws if no row matches.
        items.Items.Cast<ListViewItem>().Last(row => row.Text == title).Selected = true;
    }

    public static async Task SignIn(StudioAccount account)
    {
        var pairing = await account.Begin(CancellationToken.None);
        // Complete is started before the verification page is requested and awaited only after it.
        // Its polling is therefore already running when the page is fetched.
        var completing = account.Complete(pairing, CancellationToken.None);
        using var http = new HttpClient();
        await http.GetStringAsync(pairing.verification_uri);
        await completing;
    }

    public static async Task Grant(StudioAccount account, string kind, string slug)
    {
        using var http = new HttpClient();
        // Posts kind and slug to the test server's grant endpoint with the account's bearer token.
        // EnsureSuccessStatusCode throws if the grant fails.
        var request = new HttpRequestMessage(HttpMethod.Post, Site + "/test/grant") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "kind", kind }, { "slug", slug } }) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Get<string>(account, "token"));
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
    }

    public static string Link(string slug) => "ixlevel://apply?url=" + Uri.EscapeDataString(Site + "/wallpapers/community/" + slug + "/live");

    /// <summary>A package as Library.Install reads it; change edits its fields before it is written.</summary>
    public static byte[] Package(string id, byte[] scene, string mime = "text/html", string edition = "offline", Action<Dictionary<string, object>, Dictionary<string, object>>? change = null)
    {
        var body = new Dictionary<string, object> { { "mime", mime }, { "encoding", "base64" }, { "bytes", scene.Length }, { "data", Convert.ToBase64String(scene) } };
        // The sha256 is the lowercase hex of the raw scene bytes, without dashes. It matches
        // "bytes" and "data" unless change edits them.
        using (var sha = SHA256.Create()) body["sha256"] = BitConverter.ToString(sha.ComputeHash(scene)).Replace("-", "").ToLowerInvariant();
        var package = new Dictionary<string, object> { { "format", "ixlevel" }, { "version", 1 }, { "id", id }, { "edition", edition }, { "revision", "1" }, { "title", id }, { "creator", "Test Example" }, { "rights", "CC0" }, { "scene", body } };
        // change runs after the hash and data are filled in, so a test can break either one.
        change?.Invoke(package, body);
        return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(package));
    }

    public static string OfflineFile(string id, byte[] scene, string mime = "text/html")
    {
        // Written to the temp folder under the id, so a later call with the same id overwrites the
        // file.
        string path = Path.Combine(Path.GetTempPath(), id + ".obviliawall");
        System.IO.File.WriteAllBytes(path, Package(id, scene, mime));
        return path;
    }

    /// <summary>
    /// Sixteen bytes: a box size of 16 followed by "ftyp". The offline video test installs these
    /// bytes as a valid MP4.
    /// </summary>
    public static readonly byte[] Mp4 = { 0, 0, 0, 16, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'i', (byte)'s', (byte)'o', (byte)'m', 0, 0, 2, 0 };

    public static int Run(string argument)
    {
        // Runs the built program under mono from the test output folder, as a separate process.
        using var process = Process.Start(new ProcessStartInfo("mono", "IxleVel.exe " + argument) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        // A process still running after 60 seconds fails the test instead of returning an exit
        // code.
        Assert.True(process!.WaitForExit(60000));
        return process.ExitCode;
    }
}
