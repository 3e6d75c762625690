using System.Security.Cryptography;

namespace IxleVel;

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
