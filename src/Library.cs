/*
 * Manages a per-user wallpaper library: it checks incoming links, downloads package JSON within
 * size limits, verifies and unpacks the embedded scene, and stores it under local application
 * data. Install is the hub. AtomicWrite puts its verified payload into the folder Folder chooses,
 * followed by either a work.json record that Installed lists later or, for runtime installs
 * without an account, an encrypted record that Linked reads back. Export reverses Install for
 * offline works, rebuilding the same package shape from the stored scene. The built-in entry is
 * never written to disk and is served from the application's own assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace IxleVel {
  internal static class Library {
    public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obvilia Studio", "Wallpaper");
    public static readonly string Root = Path.Combine(Data, "Library");
    const string GoldenLineHash = "77ab96d4eabd0b6718c9cc57e408e6e1e320524b929ccb1c53495f1908e86b94";
    public static readonly Work GoldenLine = new Work { Key = "golden-line", PackageId = "golden-line", Title = "The Golden Line", Creator = "Robin Example (nightowl)", Rights = "MIT · https://code.example/golden-line" };
    /// <summary>
    /// MaxJsonLength of 26 MiB bounds JSON parsing and also the download size checks in Fetch and
    /// ReadLimited.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 26 * 1024 * 1024, RecursionLimit = 24 };
    /// <summary>
    /// No byte order mark is written, and invalid UTF-8 throws instead of being replaced, which
    /// Install relies on to reject HTML that is not valid text.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as a failure in Fetch instead of leading
    /// to another host; cookies are not kept.
    /// </summary>
    internal static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(45) };
    static readonly string Links = Path.Combine(Data, "StudioLinks");
    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters, so its output passes SafeHash and keys built
    /// from it are valid folder names.
    /// </summary>
    static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Offline works live under Root; runtime works go under Session, or AccountSession when an
    /// account is given. Each path ends in key then content hash, so a new revision gets its own
    /// folder.
    /// </summary>
    public static string Folder(Work work) { return Path.Combine(work.RuntimeUrl == null ? Root : Path.Combine(Data, work.AccountSlug == null ? "Session" : "AccountSession"), work.Key, work.Hash); }
    
    /// <summary>
    /// Yields the built-in entry first, then one record per folder under Root; an unreadable or
    /// malformed work.json skips that folder without ending the listing.
    /// </summary>
    public static IEnumerable<Work> Installed() {
      yield return GoldenLine;
      if (!Directory.Exists(Root)) yield break;
      foreach (var dir in Directory.GetDirectories(Root)) {
        Work work = null;
        try { work = Json.Deserialize<Work>(File.ReadAllText(Path.Combine(dir, "work.json"))); }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is InvalidOperationException) { continue; }
        // Entries are skipped when a stored copy of the bundled work would duplicate the built-in
        // entry, or when the key and hash are not 64 lowercase hex chars. The key must also equal
        // the folder name, so a renamed folder cannot alias another path.
        if (work == null || work.Key == Hash(Utf8.GetBytes(GoldenLine.Key)) && work.Hash == GoldenLineHash || !SafeHash(work.Hash) || work.Key != Path.GetFileName(dir) || !SafeHash(work.Key)) continue;
        yield return work;
      }
    }
    public static string Thumbnail(Work work) {
      if (work.Key == GoldenLine.Key) return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "GoldenLine", "thumbnail.jpg");
      // Other works look up their image by key and hash, as Thumbnails/key-hash.jpg, so each
      // revision can have its own image.
      return Path.Combine(Data, "Thumbnails", work.Key + "-" + work.Hash + ".jpg");
    }

    static bool SafeHash(string value) { return value != null && Regex.IsMatch(value, @"^[0-9a-f]{64}$"); }
    static bool Short(string value, int max) { return !string.IsNullOrWhiteSpace(value) && value.Length <= max; }

    public static Uri PackageUrl(string raw) {
      Uri parsed;
      if (!Uri.TryCreate(raw, UriKind.Absolute, out parsed) || parsed.Scheme != "ixlevel" || parsed.Host != "apply" || !string.IsNullOrEmpty(parsed.UserInfo) || !parsed.IsDefaultPort || parsed.AbsolutePath != "/" || parsed.Fragment.Length != 0) throw new InvalidDataException("Unknown IxleVel link.");
      var q = HttpUtility.ParseQueryString(parsed.Query);
      Uri source;
      var urls = q.GetValues("url");
      if (q.Count != 1 || urls == null || urls.Length != 1 || !Uri.TryCreate(urls[0], UriKind.Absolute, out source) || source.Scheme != "https" || source.IdnHost != "studio.obvilia.example" || !source.IsDefaultPort || source.UserInfo.Length != 0 || source.Fragment.Length != 0 || !Regex.IsMatch(source.AbsolutePath, @"^/wallpapers/(community/[a-zA-Z0-9_-]{1,90}/live|display/[a-zA-Z0-9_-]{8,256})$")) throw new InvalidDataException("The download link must name a Studio wallpaper.");
      return new Uri("https://studio.obvilia.example" + source.AbsolutePath + "/package");
    }
    /// <summary>
    /// Headers are read first so the media type and any declared length can be rejected before the
    /// body is pulled. A missing Content-Length makes the comparison false, leaving ReadLimited to
    /// enforce the limit on the bytes actually received.
    /// </summary>
    public static async Task<byte[]> Fetch(Uri uri) {
      using (var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)) {
        if (!response.IsSuccessStatusCode) throw new IOException("This download is unavailable. Open Studio to get a new link.");
        if (response.Content.Headers.ContentType?.MediaType != "application/vnd.obvilia.wallpaper+json") throw new InvalidDataException("Unexpected wallpaper format.");
        if (response.Content.Headers.ContentLength > Json.MaxJsonLength) throw new InvalidDataException("Package is too large.");
        using (var input = await response.Content.ReadAsStreamAsync()) return await ReadLimited(input);
      }
    }
    public static async Task<byte[]> ReadLimited(Stream input) {
      using (var output = new MemoryStream()) {
        var buffer = new byte[64 * 1024];
        for (;;) {
          int read = await input.ReadAsync(buffer, 0, buffer.Length);
          if (read == 0) break;
          // Checked before each write, so the buffer never grows past the limit even when the
          // server declared no length.
          if (output.Length + read > Json.MaxJsonLength) throw new InvalidDataException("Package exceeds 25 MiB.");
          output.Write(buffer, 0, read);
        }
        return output.ToArray();
      }
    }
    /// <summary>
    /// With no runtime URL the package must be an offline edition and is stored with work.json.
    /// With one it must be a runtime edition, and only the scene is stored, plus an encrypted link
    /// record when no account is given.
    /// </summary>
    public static Work Install(byte[] json, Uri runtimeUrl = null, string accountSlug = null) {
      var package = Json.Deserialize<Package>(Utf8.GetString(json));
      if (package == null || package.format != "ixlevel" || package.version != 1 || !Short(package.id, 256) || !Short(package.revision, 256) || !Short(package.title, 190) || !Short(package.creator, 190) || !Short(package.rights, 65536) || package.scene == null) throw new InvalidDataException("Invalid wallpaper metadata.");
      if (package.edition != (runtimeUrl == null ? "offline" : "runtime")) throw new InvalidDataException("Wrong package edition for this installation method.");
      var scene = package.scene;
      bool html = scene.mime == "text/html";
      int max = html ? 2 * 1024 * 1024 : 16 * 1024 * 1024;
      // The base64 text length must match the declared size exactly: 10 bytes need 4 * ((10 + 2) /
      // 3) = 16 characters.
      if (!html && scene.mime != "video/mp4" || scene.encoding != "base64" || scene.bytes <= 0 || scene.bytes > max || !SafeHash(scene.sha256) || scene.data == null || scene.data.Length != 4 * ((scene.bytes + 2) / 3)) throw new InvalidDataException("Unsupported wallpaper payload.");
      byte[] payload = Convert.FromBase64String(scene.data);
      // Size and checksum are compared on the decoded bytes, so a payload that decodes to other
      // data is refused before anything is written.
      if (payload.Length != scene.bytes || Hash(payload) != scene.sha256) throw new InvalidDataException("Wallpaper checksum did not match.");
      // The bundled offline package is recognised by id, checksum and HTML type together and maps
      // to the built-in Golden Line entry, so nothing is written to disk for it.
      if (runtimeUrl == null && package.id == GoldenLine.Key && scene.sha256 == GoldenLineHash && html) return GoldenLine;
      if (runtimeUrl == null && package.id == "local-" + scene.sha256) foreach (var work in Installed()) if (work.PackageId == null && work.Hash == scene.sha256 && work.Revision == package.revision) return work;
      // HTML is checked only by counting its characters, which throws on invalid UTF-8; MP4 must
      // carry the ftyp marker at bytes 4 to 7.
      if (html) Utf8.GetCharCount(payload); else if (payload.Length < 12 || Encoding.ASCII.GetString(payload, 4, 4) != "ftyp") throw new InvalidDataException("Invalid MP4.");
      // The key is the SHA-256 of the package id, so any id maps to a 64-hex folder name that
      // Installed will accept.
      var installed = new Work {
        PackageId = package.id,
        Key = Hash(Utf8.GetBytes(package.id)),
        Title = package.title,
        Creator = package.creator,
        Rights = package.rights,
        Mime = scene.mime,
        Hash = scene.sha256,
        Revision = package.revision,
        RuntimeUrl = runtimeUrl,
        AccountSlug = accountSlug,
        Source = package.source
      };
      var folder = Folder(installed);
      Directory.CreateDirectory(folder);
      AtomicWrite(Path.Combine(folder, html ? "scene.txt" : "scene.mp4"), payload);
      if (runtimeUrl != null && accountSlug == null) Remember(installed);
      // Written after the scene, so a work appears in Installed only once its scene file is in
      // place. The record sits at Root/key, while the scene sits one level deeper under the hash.
      if (runtimeUrl == null) AtomicWrite(Path.Combine(Root, installed.Key, "work.json"), Utf8.GetBytes(Json.Serialize(installed)));
      return installed;
    }

    /// <summary>
    /// Stores the work with its package URL as a string, encrypted for the current Windows user.
    /// There is one file per key, so a later install of the same package overwrites it.
    /// </summary>
    static void Remember(Work work) {
      Directory.CreateDirectory(Links);
      var envelope = Json.Serialize(new object[] { work, work.RuntimeUrl.AbsoluteUri });
      var sealedBytes = ProtectedData.Protect(Utf8.GetBytes(envelope), null, DataProtectionScope.CurrentUser);
      AtomicWrite(Path.Combine(Links, work.Key + ".bin"), sealedBytes);
    }
    /// <summary>
    /// Any file that fails to decrypt, parse or validate is skipped, and the key must match the
    /// file name. The stored URL is stripped of /package and rebuilt as an ixlevel link for
    /// PackageUrl, so only addresses that pass the same checks as a fresh link are returned.
    /// </summary>
    public static IEnumerable<Work> Linked() {
      if (!Directory.Exists(Links)) yield break;
      foreach (var file in Directory.GetFiles(Links, "*.bin")) {
        Work work = null;
        try {
          var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
          var parts = Json.Deserialize<object[]>(Utf8.GetString(plain));
          if (parts.Length != 2 || !(parts[1] is string)) continue;
          work = Json.ConvertToType<Work>(parts[0]);
          if (work == null || !SafeHash(work.Key) || !(work.Key + ".bin").Equals(Path.GetFileName(file), StringComparison.Ordinal) || !SafeHash(work.Hash)) continue;
          var source = new Uri((string)parts[1]);
          if (!source.AbsolutePath.EndsWith("/package", StringComparison.Ordinal)) continue;
          var raw = source.AbsoluteUri.Substring(0, source.AbsoluteUri.Length - "/package".Length);
          work.RuntimeUrl = PackageUrl("ixlevel://apply?url=" + Uri.EscapeDataString(raw));
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is CryptographicException || ex is InvalidOperationException || ex is FormatException) { continue; }
        yield return work;
      }
    }
    /// <summary>
    /// The scene is rehashed before export, so a changed file on disk is refused. Works without a
    /// package id get local- plus their hash as the id, the form Install checks for when the
    /// package is imported again.
    /// </summary>
    public static byte[] Export(Work work) {
      if (work.RuntimeUrl != null) throw new InvalidDataException("Only an offline edition can be exported.");
      if (work.Key == GoldenLine.Key) return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "GoldenLine", "golden-line.obviliawall"));
      var payload = File.ReadAllBytes(Path.Combine(Folder(work), work.Mime == "video/mp4" ? "scene.mp4" : "scene.txt"));
      if (Hash(payload) != work.Hash) throw new InvalidDataException("The installed scene failed its checksum.");
      var package = new Package { format = "ixlevel", version = 1, id = work.PackageId ?? "local-" + work.Hash, edition = "offline", title = work.Title, creator = work.Creator, rights = work.Rights, source = work.Source, revision = work.Revision, scene = new Scene { mime = work.Mime, encoding = "base64", bytes = payload.Length, sha256 = work.Hash, data = Convert.ToBase64String(payload) } };
      return Utf8.GetBytes(Json.Serialize(package));
    }
    /// <summary>
    /// Writes to a uniquely named temporary file next to the target, then replaces or moves it in,
    /// so readers see either the old file or the complete new one. The finally block removes the
    /// temporary file if the write or the swap failed.
    /// </summary>
    public static void AtomicWrite(string path, byte[] data) {
      var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        File.WriteAllBytes(temporary, data);
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
      }
      finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
  }
}
