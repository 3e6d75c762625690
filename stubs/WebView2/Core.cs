// Stand-in for Microsoft.Web.WebView2.Core: the members that IxleVel calls, with no browser behind them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2WebResourceContext { All }
public enum CoreWebView2WebResourceRequestSourceKinds { All = 0xFFFF }
public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

public class WebView2RuntimeNotFoundException : Exception { }
public class CoreWebView2EnvironmentOptions { }

public class CoreWebView2Environment
{
    /// <summary>
    /// Always returns this fixed string, whereas the real method reports the installed runtime's
    /// version.
    /// </summary>
    public static string GetAvailableBrowserVersionString() => "0.0.0.0-stand-in";

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
        new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
}

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
}
public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs { public bool Cancel { get; set; } }
public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
public class CoreWebView2WebResourceRequest { public string Uri { get; set; } }
public class CoreWebView2WebResourceResponse
{
    public Stream Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
    public string Headers { get; set; }
}
public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public class CoreWebView2
{
    readonly Control owner;
    readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
    internal CoreWebView2(Control owner) => this.owner = owner;

    public CoreWebView2Settings Settings { get; } = new();
    public bool IsMuted { get; set; }

    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

    /// <summary>
    /// Does nothing here, and WebResourceRequested is never raised, whereas the real filter makes
    /// matching requests raise that event.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds kinds) { }
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => folders[hostName] = folderPath;
    public void ClearVirtualHostNameToFolderMapping(string hostName) => folders.Remove(hostName);

    public void Navigate(string uri)
    {
        var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, args);
        if (args.Cancel) return;
        var target = new Uri(uri);
        string file = folders.TryGetValue(target.Host, out string folder)
            ? Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath.TrimStart('/'))) : null;
        // The control writes which page it shows: the mapped file, or that there is none.
        owner.Text = file != null && File.Exists(file) ? file + target.Query : "No page for " + uri;
        owner.Invalidate();
    }

    public void Resume() { }

    /// <summary>
    /// Draws the control's own text instead of the web page the real method captures.
    /// </summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        using var image = new Bitmap(Math.Max(1, owner.Width), Math.Max(1, owner.Height));
        owner.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
        image.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Never runs the script and always gives "null", whereas the real method returns the script's
    /// result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
}
