using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IxleVel;

/// <summary>
/// The client of the Studio service: the public catalog and product feed, and the account signed
/// in by device code, whose token is kept across starts under DPAPI like Library's links.
/// </summary>
internal sealed class StudioAccount
{
    private const string Site = "https://studio.obvilia.example";
    private static readonly JavaScriptSerializer Json = new();
    private readonly string tokenFile = Path.Combine(Library.Data, "studio-session.bin");
    private string? token;

    public StudioAccount()
    {
        // A file that cannot be read or decrypted means signed out.
        try { token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(tokenFile), null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    public bool Connected => token != null;
    /// <summary>
    /// Goes up by one at every sign-in, sign-out and lost session.
    /// </summary>
    public int Generation { get; private set; }

    /// <summary>
    /// A relative path resolves against the Studio site; an absolute URL is returned as it is.
    /// </summary>
    public static Uri StudioUri(string path) => new(new Uri(Site), path);

    public static Task<StudioProfile> Catalog(int page, CancellationToken cancel) =>
        Send<StudioProfile>(HttpMethod.Get, "/api/wallpapers?page=" + page, null, null, cancel);

    public static Task<ProductFeed> Products(CancellationToken cancel) =>
        Send<ProductFeed>(HttpMethod.Get, "/api/products", null, null, cancel);

    public static async Task<byte[]?> Poster(string poster, CancellationToken cancel)
    {
        using var response = await Library.Client.GetAsync(StudioUri(poster), cancel);
        response.EnsureSuccessStatusCode();
        byte[] bytes = await response.Content.ReadAsByteArrayAsync();
        return bytes.Length == 0 ? null : bytes;
    }

    /// <summary>
    /// Null when not connected. A 401 means the Studio no longer knows the token, so the session
    /// is lost and the token forgotten.
    /// </summary>
    public async Task<StudioProfile?> Profile(CancellationToken cancel)
    {
        string? held = token;
        if (held == null) return null;
        using var request = Request(HttpMethod.Get, "/api/me", held, null);
        using var response = await Library.Client.SendAsync(request, cancel);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            if (token == held) Keep(null);
            return null;
        }
        return await Read<StudioProfile>(response);
    }

    public Task<Pairing> Begin(CancellationToken cancel) =>
        Send<Pairing>(HttpMethod.Post, "/api/device/code", null, null, cancel);

    /// <summary>
    /// Polls every interval seconds until the code is approved; throws once it expires or the
    /// Studio refuses it.
    /// </summary>
    public async Task Complete(Pairing pairing, CancellationToken cancel)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(pairing.expires_in);
        while (DateTime.UtcNow < end)
        {
            await Task.Delay(TimeSpan.FromSeconds(pairing.interval), cancel);
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "device_code", pairing.device_code ?? "" } });
            using var request = Request(HttpMethod.Post, "/api/device/token", null, form);
            using var response = await Library.Client.SendAsync(request, cancel);
            var answer = Json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
            if (response.IsSuccessStatusCode && answer?["access_token"] is string issued)
            {
                Keep(issued);
                return;
            }
            if (answer == null || !answer.TryGetValue("error", out object error) || error as string != "authorization_pending")
                throw new InvalidOperationException("The Studio refused the sign-in code.");
        }
        throw new TimeoutException("The sign-in code expired.");
    }

    /// <summary>
    /// The token is forgotten before this returns; the task that it returns is the revocation.
    /// </summary>
    public Task SignOut()
    {
        string? held = token;
        Keep(null);
        return held == null ? Task.CompletedTask : Revoke(held);
    }

    private static async Task Revoke(string held)
    {
        using var request = Request(HttpMethod.Post, "/api/device/revoke", held, null);
        using var response = await Library.Client.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the package URL of an owned or free work, checked by Library.PackageUrl as a Studio
    /// link is.
    /// </summary>
    public async Task<Uri> Playback(string slug)
    {
        var answer = await Send<Dictionary<string, object>>(HttpMethod.Post, "/api/wallpapers/" + Uri.EscapeDataString(slug) + "/playback", token, null, CancellationToken.None);
        return Library.PackageUrl("ixlevel://apply?url=" + Uri.EscapeDataString(answer["url"] as string ?? ""));
    }

    private void Keep(string? value)
    {
        token = value;
        Generation++;
        if (value == null) File.Delete(tokenFile);
        else Library.AtomicWrite(tokenFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    private static HttpRequestMessage Request(HttpMethod method, string path, string? bearer, HttpContent? content)
    {
        var request = new HttpRequestMessage(method, StudioUri(path)) { Content = content };
        if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return request;
    }

    private static async Task<T> Send<T>(HttpMethod method, string path, string? bearer, HttpContent? content, CancellationToken cancel)
    {
        using var request = Request(method, path, bearer, content);
        using var response = await Library.Client.SendAsync(request, cancel);
        return await Read<T>(response);
    }

    private static async Task<T> Read<T>(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        return Json.Deserialize<T>(await response.Content.ReadAsStringAsync());
    }
}

internal sealed class AccountUser
{
    public string? name { get; set; }
    public string? email { get; set; }
}

/// <summary>
/// Property names are lowercase and snake_case so they match the service's JSON fields directly.
/// </summary>
internal sealed class OwnedWallpaper
{
    public string? creator { get; set; }
    public string? slug { get; set; }
    public string? title { get; set; }
    public string? url { get; set; }
    public string? poster { get; set; }
    public int? credits { get; set; }
    public bool free { get; set; }
}

internal sealed class Ownership
{
    public string? kind { get; set; }
    public string? slug { get; set; }
    public string? edition { get; set; }
    public bool active { get; set; }
}

internal sealed class StudioProfile
{
    public string? wallet_url { get; set; }
    public AccountUser? user { get; set; }
    public int balance { get; set; }
    /// <summary>
    /// Nullable because the profile may have no further page.
    /// </summary>
    public int? next { get; set; }
    public OwnedWallpaper[]? wallpapers { get; set; }
    public Ownership[]? entitlements { get; set; }
}

internal sealed class Pairing
{
    public string? device_code { get; set; }
    public string? user_code { get; set; }
    public string? verification_uri { get; set; }
    /// <summary>
    /// Interval and expires_in are in seconds, following the device authorization grant format.
    /// </summary>
    public int interval { get; set; }
    public int expires_in { get; set; }
}
