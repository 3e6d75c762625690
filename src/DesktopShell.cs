/*
 * Shows a borderless WebView2 page as live wallpaper by re-parenting the form into Explorer's
 * desktop window layer. Shell.Attach finds the layer behind the desktop icons, changes the
 * window's styles and places it over one monitor's bounds. OtherAppCovers tells callers whether a
 * foreground app covers a whole monitor. DesktopSurface needs Initialize to finish before Select,
 * Pause's resume, Thumbnail or CaptureDiagnostic use CoreWebView2. Initialize locks the web view
 * down so content comes only from two virtual hosts, and Select remaps those hosts to local
 * folders for each work.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxleVel
{
    static class Shell
    {
        delegate bool EnumProc(IntPtr hwnd, IntPtr argument);
        [StructLayout(LayoutKind.Sequential)] struct Point { public int X; public int Y; }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback, IntPtr argument);
        [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
        [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr hwnd, ref Point pt);
        [DllImport("user32.dll")] internal static extern IntPtr GetParent(IntPtr window);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int size);
        [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Returns true only when the foreground window's rectangle contains the whole monitor
        /// rectangle. For example, a monitor at (0,0,1920,1080) is covered by a window at
        /// (-8,-8,1928,1088), but not by one that stops at 1900. The desktop and taskbar windows
        /// never count.
        /// </summary>
        public static bool OtherAppCovers(Rectangle monitor)
        {
            IntPtr foreground = GetForegroundWindow();
            if (foreground == IntPtr.Zero) return false;
            StringBuilder name = new StringBuilder(128);
            GetClassName(foreground, name, name.Capacity);
            string className = name.ToString();
            // Shell surfaces are never treated as an app.
            if (className == "Progman" || className == "WorkerW" ||
                className == "Shell_TrayWnd" || className == "Shell_SecondaryTrayWnd") return false;
            Rect rect;
            return GetWindowRect(foreground, out rect) && rect.Left <= monitor.Left && rect.Top <= monitor.Top &&
                   rect.Right >= monitor.Right && rect.Bottom >= monitor.Bottom;
        }
        /// <summary>
        /// Each failed step throws InvalidOperationException, and the window may already be partly
        /// changed when a later step throws.
        /// </summary>
        public static void Attach(IntPtr window, Rectangle monitor)
        {
            IntPtr progman = FindWindow("Progman", null);
            if (progman == IntPtr.Zero) throw new InvalidOperationException("Windows Explorer is unavailable.");
            IntPtr ignored;
            // The result is discarded and the call gives up after 1000 ms, so an unresponsive
            // Explorer cannot stall attachment. It is sent before the lookups below so they see
            // Explorer's windows after it is handled.
            SendMessageTimeout(progman, 0x052C, new IntPtr(0x0D), new IntPtr(0x01), 0x0002, 1000, out ignored);
            IntPtr defView = FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            IntPtr childWorker = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
            IntPtr insertAfter = IntPtr.Zero, parent = IntPtr.Zero;
            // Some Explorer builds host the wallpaper directly under Progman,
            // others in a separate WorkerW behind SHELLDLL_DefView.
            bool underProgman = defView != IntPtr.Zero && (childWorker != IntPtr.Zero || (GetWindowLong(progman, -20) & 0x00200000) != 0);
            if (underProgman) { parent = progman; insertAfter = defView; }
            else EnumWindows((candidate, _) =>
            {
                // Top-level windows without the icon view are skipped, and returning true keeps
                // the enumeration going.
                if (FindWindowEx(candidate, IntPtr.Zero, "SHELLDLL_DefView", null) == IntPtr.Zero) return true;
                // This is the desktop's wallpaper WorkerW, not the fullscreen
                // effect WorkerW created by Explorer.
                parent = FindWindowEx(IntPtr.Zero, candidate, "WorkerW", null);
                // Enumeration stops once a WorkerW following the icon-owning window is found.
                // Otherwise it continues, and parent can end up zero.
                return parent == IntPtr.Zero;
            }, IntPtr.Zero);
            if (parent == IntPtr.Zero) throw new InvalidOperationException("Windows Explorer did not provide a wallpaper layer.");

            // One flag in the style slot is cleared and another is set, and the extended slot
            // gains two flags, plus one more only in the Progman case. All of this happens before
            // SetParent.
            SetWindowLong(window, -16, (GetWindowLong(window, -16) & ~unchecked((int)0x80000000)) | 0x40000000);
            int extended = GetWindowLong(window, -20) | 0x08000000 | 0x00000080;
            if (underProgman) extended |= 0x00080000;
            SetWindowLong(window, -20, extended);
            SetParent(window, parent);
            // The parent is read back to confirm the reparenting, because SetParent's return value
            // is not checked.
            if (GetParent(window) != parent) throw new InvalidOperationException("Could not attach to the desktop.");
            // Only in the Progman case the window gets layered attributes with alpha 255, which
            // keeps it fully opaque.
            if (underProgman) SetLayeredWindowAttributes(window, 0, 255, 0x00000002);
            // Monitor bounds are in screen coordinates and the position is relative to the
            // parent's client area. A monitor at (1920,0) stays at (1920,0) under a parent at
            // (0,0), but becomes (3200,0) under a parent starting at (-1280,0).
            Point point = new Point { X = monitor.X, Y = monitor.Y };
            ScreenToClient(parent, ref point);
            // The size comes straight from the monitor. insertAfter is zero in the WorkerW case
            // and the icon view in the Progman case.
            if (!SetWindowPos(window, insertAfter, point.X, point.Y, monitor.Width, monitor.Height, 0x0010 | 0x0020 | 0x0040))
                throw new InvalidOperationException("Could not size the desktop surface.");
        }
    }

    /// <summary>
    /// Borderless, hidden from the taskbar, and holding only the web view.
    /// </summary>
    sealed class DesktopSurface : Form
    {
        /// <summary>
        /// Origins of the two virtual hosts mapped in Select. Request filtering compares URLs
        /// against these prefixes with ordinal StartsWith.
        /// </summary>
        const string Player = "https://player.obvilia.invalid/";
        const string Content = "https://content.obvilia.invalid/";
        readonly WebView2 browser = new WebView2();

        public DesktopSurface()
        {
            Text = "IxleVel Desktop";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(22, 18, 14);
            // The web view uses the form's dark color, so the same color shows until the page
            // paints.
            browser.DefaultBackgroundColor = BackColor;
            browser.Dock = DockStyle.Fill;
            browser.TabStop = false;
            Controls.Add(browser);
        }

        /// <summary>
        /// Showing the form does not activate it, so focus stays with the app in front.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public void Place(Screen screen) { Shell.Attach(Handle, screen.Bounds); }

        public async Task Initialize()
        {
            // The browser user data lives in a WebView2 folder under Library.Data. The null first
            // argument uses the installed WebView2 runtime.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Library.Data, "WebView2"), null);
            await browser.EnsureCoreWebView2Async(env);
            CoreWebView2 view = browser.CoreWebView2;
            view.Settings.AreDevToolsEnabled = false;
            view.Settings.AreHostObjectsAllowed = false;
            view.Settings.IsWebMessageEnabled = false;
            view.Settings.AreDefaultContextMenusEnabled = false;
            view.Settings.IsStatusBarEnabled = false;
            view.IsMuted = true;
            view.Settings.AreDefaultScriptDialogsEnabled = false;
            view.Settings.IsPasswordAutosaveEnabled = false;
            view.Settings.IsGeneralAutofillEnabled = false;
            // A desktop is not a browser. All external protocols, navigations,
            // windows, permissions, and downloads fail closed.
            view.LaunchingExternalUriScheme += (s, e) => e.Cancel = true;
            // Subframes may only load srcdoc or blank documents; any other frame URL is cancelled.
            view.FrameNavigationStarting += (s, e) => { if (e.Uri != "about:srcdoc" && e.Uri != "about:blank") e.Cancel = true; };
            view.NewWindowRequested += (s, e) => e.Handled = true;
            view.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            view.DownloadStarting += (s, e) => e.Cancel = true;
            view.NavigationStarting += (s, e) =>
            {
                // Top-level navigation is limited to pages under the player host.
                if (!e.Uri.StartsWith(Player, StringComparison.Ordinal)) e.Cancel = true;
            };
            // Every request of every kind goes through the handler below, so the allow-list sees
            // all of them.
            view.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            view.WebResourceRequested += (s, e) =>
            {
                // A request outside the two virtual hosts and outside blob, data and about URLs
                // gets a synthetic 403. Allowed requests get no response set and continue
                // normally.
                string url = e.Request.Uri;
                // No generic Obvilia asset host is mounted on the desktop page.
                if (!url.StartsWith(Player, StringComparison.Ordinal) &&
                    !url.StartsWith(Content, StringComparison.Ordinal) &&
                    !url.StartsWith("blob:", StringComparison.Ordinal) &&
                    !url.StartsWith("data:", StringComparison.Ordinal) &&
                    !url.StartsWith("about:", StringComparison.Ordinal))
                    e.Response = env.CreateWebResourceResponse(null, 403, "Offline wallpaper", "");
            };
        }

        /// <summary>
        /// Both host mappings are cleared first, so nothing from the previous work stays reachable.
        /// The player host then maps to one of two asset folders with Deny access. Only community
        /// works also get the content host, mapped to the work's folder with Allow access. For the
        /// built-in work the video flag picks the mode; for others the work's MIME type being
        /// video/mp4 does.
        /// </summary>
        public void Select(Work work, bool video)
        {
            CoreWebView2 view = browser.CoreWebView2;
            string assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
            view.ClearVirtualHostNameToFolderMapping("player.obvilia.invalid");
            view.ClearVirtualHostNameToFolderMapping("content.obvilia.invalid");
            // The built-in work is found by comparing its key with Library.GoldenLine.
            if (work.Key == Library.GoldenLine.Key)
            {
                view.SetVirtualHostNameToFolderMapping("player.obvilia.invalid", Path.Combine(assets, "GoldenLine"), CoreWebView2HostResourceAccessKind.Deny);
                view.Navigate(Player + "desktop.html" + (video ? "?mode=video" : ""));
            }
            else
            {
                view.SetVirtualHostNameToFolderMapping("player.obvilia.invalid", Path.Combine(assets, "Community"), CoreWebView2HostResourceAccessKind.Deny);
                view.SetVirtualHostNameToFolderMapping("content.obvilia.invalid", Library.Folder(work), CoreWebView2HostResourceAccessKind.Allow);
                view.Navigate(Player + "index.html" + (work.Mime == "video/mp4" ? "?video" : ""));
            }
        }

        public bool Paused { get; private set; }
        /// <summary>
        /// A repeated value does nothing. Pausing hides the web view. Unpausing shows it again and
        /// calls Resume, which is skipped while CoreWebView2 does not exist yet.
        /// </summary>
        public void Pause(bool value)
        {
            if (value == Paused) return;
            Paused = value;
            browser.Visible = !value;
            if (!value) browser.CoreWebView2?.Resume();
        }

        /// <summary>
        /// Captures the page as JPEG, scales it to 160x90 and re-encodes it as JPEG. The stream is
        /// rewound before decoding because the capture leaves it at its end.
        /// </summary>
        public async Task<byte[]> Thumbnail()
        {
            using (MemoryStream output = new MemoryStream())
            {
                await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, output);
                output.Position = 0;
                using (Image source = Image.FromStream(output), small = new Bitmap(source, 160, 90))
                using (MemoryStream compressed = new MemoryStream())
                {
                    small.Save(compressed, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return compressed.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes a pair of files named by a UTC stamp with milliseconds: a full-size JPEG capture,
        /// and the page state as returned by a script.
        /// </summary>
        public async Task CaptureDiagnostic()
        {
            string root = Path.Combine(Library.Data, "Diagnostics");
            Directory.CreateDirectory(root);
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
            using (FileStream image = File.Create(Path.Combine(root, stamp + ".jpg")))
                await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, image);
            // The script reports mode, visibility, iframe count, the first video's position and
            // the viewport size. ExecuteScriptAsync JSON-encodes the result, so the file holds the
            // stringified object as a quoted JSON string.
            string state = await browser.CoreWebView2.ExecuteScriptAsync("JSON.stringify({mode:document.body.dataset.mode||'community',hidden:document.hidden,frames:document.querySelectorAll('iframe').length,position:document.querySelector('video')?.currentTime,screen:[innerWidth,innerHeight]})");
            File.WriteAllText(Path.Combine(root, stamp + ".json"), state);
        }
    }
}
