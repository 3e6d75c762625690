/*
 * Builds a scrollable grid of product cards from a product list read once from an embedded JSON
 * resource, and keeps only entries whose kind matches the view's kind. Render rebuilds every card
 * from scratch whenever the account, the product list or the purchases filter changes, and it
 * disposes the old cards first. Each card shows embedded artwork, a name link, a genre line and a
 * row of platform buttons made by CatalogPlatformLink.CreateButton. Clicks on the art, the name or
 * a Studio link all go through the navigate callback given to the constructor. UpdateCatalog
 * replaces the list but carries over platform links from the previous list for entries that arrive
 * without them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxleVel
{
    /// <summary>
    /// Deserialized platform entry. CreateButton turns it into a small icon button, or returns null
    /// for a platform that is not a key of Names.
    /// </summary>
    sealed class CatalogPlatformLink
    {
        /// <summary>
        /// Only platforms listed here get a button. The value is the display name used in the
        /// tooltip, the accessible name and the dialog title.
        /// </summary>
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "ios", "App Store" }, { "android", "Google Play" }, { "web", "Web" },
            { "steam", "Steam" }
        };
        /// <summary>
        /// Expected host for each store platform. "web" has no entry and is never looked up,
        /// because the host check short-circuits for it.
        /// </summary>
        static readonly Dictionary<string, string> Hosts = new Dictionary<string, string>
        {
            { "ios", "apps.apple.com" }, { "android", "play.google.com" },
            { "steam", "store.steampowered.com" }
        };

        public string platform { get; set; }
        public string url { get; set; }

        public Button CreateButton(string title, Action<string> openStudio, ToolTip tips)
        {
            string name;
            // A null platform becomes an empty key so TryGetValue does not throw. An unknown
            // platform yields no button, and Render skips the null.
            if (!Names.TryGetValue(platform ?? "", out name)) return null;
            Uri target = null;
            Uri parsed;
            // The URL is resolved against the Studio base, so a relative link such as "/games/x"
            // becomes a Studio page. It is accepted only over https, on the default port, with no
            // user info, and for a store platform only on that platform's host; "web" accepts any
            // host. Any failure leaves target null, which marks the link as not yet available.
            if (!string.IsNullOrEmpty(url) &&
                Uri.TryCreate(new Uri("https://studio.obvilia.example"), url, out parsed) &&
                parsed.Scheme == "https" && parsed.IsDefaultPort &&
                string.IsNullOrEmpty(parsed.UserInfo) &&
                (platform == "web" || Hosts[platform] == parsed.Host)) target = parsed;
            string state = target == null
                ? name + Player.T(" · Coming soon", " 출시 예정", " 配信予定")
                : name;
            Button button = new Button
            {
                Width = 39, Height = 34, FlatStyle = FlatStyle.Flat,
                BackColor = Color.White, AccessibleName = title + " · " + state,
                Margin = Padding.Empty, Padding = Padding.Empty,
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.WhiteSmoke;
            tips.SetToolTip(button, state);
            // The icon resource name is built from the platform key. The icon is drawn 18x18 at
            // offset 1 inside a 24x22 bitmap, which leaves room at the lower right for the
            // overlay.
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Studio.Platform." + platform + ".png"))
            using (Image source = Image.FromStream(stream))
            {
                Bitmap scaled = new Bitmap(24, 22);
                using (Graphics graphics = Graphics.FromImage(scaled))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, 1, 1, 18, 18);
                    // An unavailable link gets a white-filled circle at (14,12), 9 pixels across,
                    // over the icon's corner, with two strokes drawn inside it.
                    if (target == null)
                    {
                        using (Pen soon = new Pen(Color.DimGray, 1.2f))
                        {
                            graphics.SmoothingMode = SmoothingMode.AntiAlias;
                            graphics.FillEllipse(Brushes.White, 14, 12, 9, 9);
                            graphics.DrawEllipse(soon, 14, 12, 9, 9);
                            graphics.DrawLines(soon, new[] {
                                new Point(18, 14), new Point(18, 17), new Point(21, 18) });
                        }
                    }
                }
                // The button owns this bitmap, and the Disposed handler below frees it when Render
                // disposes the old cards.
                button.Image = scaled;
            }
            button.Disposed += (s, e) => { if (button.Image != null) button.Image.Dispose(); };
            // A click shows an information dialog when there is no target, navigates inside the
            // app for Studio URLs, and otherwise launches the URL through the shell.
            button.Click += (s, e) =>
            {
                if (target == null)
                {
                    // The button remains truthful, stable, and keyboard-reachable
                    // instead of becoming a decorative placeholder.
                    MessageBox.Show(button,
                        Player.T("The store link will appear here after release.",
                                 "출시 후 이곳에서 상점 페이지를 열 수 있어요.",
                                 "リリース後、ここからストアページを開けます。"),
                        title + " · " + name);
                    return;
                }
                // The Studio is an internal navigation target; every platform
                // store always opens in the user's actual default browser.
                if (target.Host == "studio.obvilia.example") { openStudio(target.AbsoluteUri); return; }
                // UseShellExecute lets the OS open the URL with its registered handler. Any
                // exception is shown in a dialog titled with the platform name rather than thrown.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception error) { MessageBox.Show(button, error.Message, name); }
            };
            return button;
        }
    }

    /// <summary>
    /// One product as read from the JSON feed. kind picks which CatalogView shows it; slug joins it
    /// to entitlements, artwork resources and the previous list; url is what the art and name links
    /// pass to navigate.
    /// </summary>
    sealed class CatalogEntry
    {
        public string slug { get; set; }
        public string kind { get; set; }
        public string name { get; set; }
        public CatalogPlatformLink[] platformLinks { get; set; }
        /// <summary>
        /// Text keyed by two-letter language code, read through Local.
        /// </summary>
        public Dictionary<string, string> genre { get; set; }
        public string player { get; set; }
        public string url { get; set; }
    }

    /// <summary>
    /// Root object of the catalog JSON.
    /// </summary>
    sealed class ProductFeed
    {
        public CatalogEntry[] products { get; set; }
    }

    sealed class CatalogView : UserControl
    {
        static readonly Assembly Assembly = typeof(CatalogView).Assembly;
        readonly Action<string> open;
        readonly string kind;
        /// <summary>
        /// catalog is set by the constructor and replaced whole by UpdateCatalog. account stays
        /// null until ShowAccount, and the empty-state message treats null as signed out.
        /// </summary>
        CatalogEntry[] catalog; StudioProfile account;
        readonly FlowLayoutPanel cards = new FlowLayoutPanel();
        readonly CheckBox ownedOnly = new CheckBox();
        /// <summary>
        /// A single tooltip shared by every platform button across renders, and disposed together
        /// with the view.
        /// </summary>
        readonly ToolTip platformTips = new ToolTip();
        public CatalogView(string type, Action<string> navigate)
        {
            Disposed += (s, e) => platformTips.Dispose();
            kind = type; open = navigate;
            Dock = DockStyle.Fill; BackColor = Color.White;
            // The catalog is loaded synchronously in the constructor, so the first Render has
            // products before any account or update arrives.
            using (Stream stream = Assembly.GetManifestResourceStream("Studio.Catalog.catalog.json"))
            using (StreamReader reader = new StreamReader(stream))
                catalog = new JavaScriptSerializer().Deserialize<ProductFeed>(reader.ReadToEnd()).products;
            TableLayoutPanel layout = new TableLayoutPanel
            {
                ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill,
                Padding = new Padding(12, 6, 8, 6)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(layout);
            ownedOnly.Text = Player.T("My purchases", "구매한 항목", "購入した作品");
            ownedOnly.AutoSize = true;
            ownedOnly.Margin = new Padding(5, 4, 4, 8);
            // Toggling the filter rebuilds the cards rather than hiding them.
            ownedOnly.CheckedChanged += (s, e) => Render();
            layout.Controls.Add(ownedOnly, 0, 0);
            cards.Dock = DockStyle.Fill; cards.AutoScroll = true; cards.WrapContents = true;
            layout.Controls.Add(cards, 0, 1);
            Render();
        }

        /// <summary>
        /// Returns the text for the current UI language, then falls back to English, then to an
        /// empty string. For example, under ko-KR it looks up "ko" first and then "en". A null
        /// dictionary also gives an empty string.
        /// </summary>
        static string Local(Dictionary<string, string> text)
        {
            string value;
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return text != null && (text.TryGetValue(language, out value) || text.TryGetValue("en", out value)) ? value : "";
        }

        public void ShowAccount(StudioProfile profile)
        {
            account = profile;
            Render();
        }

        /// <summary>
        /// A null list is ignored and the current catalog is kept. A product sent with
        /// platformLinks null takes the links of the local entry with the same slug, so a feed that
        /// omits links does not strip the badges. An entry sent with an empty array keeps it empty.
        /// </summary>
        public void UpdateCatalog(CatalogEntry[] products)
        {
            if (products == null) return;
            Dictionary<string, CatalogEntry> local = catalog.ToDictionary(p => p.slug);
            foreach (var product in products)
                if (product.platformLinks == null && local.TryGetValue(product.slug, out var existing))
                    product.platformLinks = existing.platformLinks;
            catalog = products;
            Render();
        }

        /// <summary>
        /// SuspendLayout and ResumeLayout bracket the rebuild so the panel lays out once.
        /// </summary>
        void Render()
        {
            cards.SuspendLayout();
            // Old cards are removed one at a time and disposed, so their Disposed handlers free
            // the art and icon bitmaps.
            while (cards.Controls.Count > 0) { Control old = cards.Controls[0]; cards.Controls.RemoveAt(0); old.Dispose(); }
            foreach (var product in catalog.Where(x => x.kind == kind))
            {
                // A product is owned when the profile has an active entitlement with the same kind
                // and slug. A null account or a null entitlement list yields null, and the
                // comparison with true turns that into not owned.
                bool owned = account?.entitlements?.Any(x => x.kind == kind && x.slug == product.slug && x.active) == true;
                if (ownedOnly.Checked && !owned) continue;
                TableLayoutPanel card = new TableLayoutPanel
                {
                    ColumnCount = 1, RowCount = 4, Width = 230, AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = new Padding(4, 2, 12, 14), Padding = new Padding(1), BackColor = Color.White
                };
                // The art is copied into a new Bitmap so it stays valid after the resource stream
                // is closed.
                PictureBox art = new PictureBox
                {
                    Size = new Size(216, 121), SizeMode = PictureBoxSizeMode.StretchImage,
                    Margin = Padding.Empty, Cursor = Cursors.Hand
                };
                // The neutral mark is a fallback for a missing image.
                using (Stream stream = Assembly.GetManifestResourceStream("Studio.Catalog." + product.slug + ".jpg")
                    ?? Assembly.GetManifestResourceStream("Studio.Mark"))
                using (Image image = Image.FromStream(stream))
                    art.Image = new Bitmap(image);
                art.Disposed += (s, e) => { if (art.Image != null) art.Image.Dispose(); };
                // The URL is captured in a local for each card, so each click handler navigates to
                // its own product.
                string detail = product.url;
                art.Click += (s, e) => open(detail);
                card.Controls.Add(art, 0, 0);
                LinkLabel link = new LinkLabel
                {
                    Text = product.name, LinkColor = Color.Black, ActiveLinkColor = Color.DimGray,
                    LinkBehavior = LinkBehavior.HoverUnderline, Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    AutoSize = false, Width = 216, Height = 26, AutoEllipsis = true,
                    Margin = new Padding(0, 5, 0, 0)
                };
                card.Controls.Add(link, 0, 1);
                card.Controls.Add(new Label
                {
                    Text = Local(product.genre) + (owned ? " · " + Player.T("Purchased", "구매함", "購入済み") : ""),
                    ForeColor = Color.DimGray, AutoSize = true, Margin = new Padding(0, 0, 0, 4)
                }, 0, 2);
                FlowLayoutPanel platforms = new FlowLayoutPanel
                {
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty
                };
                // A missing links array gives no buttons, and platforms that return null are
                // dropped.
                foreach (var supported in product.platformLinks ?? new CatalogPlatformLink[0])
                {
                    Button badge = supported.CreateButton(product.name, open, platformTips);
                    if (badge != null) platforms.Controls.Add(badge);
                }
                card.Controls.Add(platforms, 0, 3);
                link.AccessibleName = product.name;
                link.LinkClicked += (s, e) => open(detail);
                cards.Controls.Add(card);
            }
            // The message appears whenever no card was added, whether the filter hid every card or
            // the kind has no products. Its text depends only on whether an account is set.
            if (cards.Controls.Count == 0)
                cards.Controls.Add(new Label
                {
                    Text = account == null ? Player.T("Sign in to see your purchases.", "로그인하면 구매한 항목을 볼 수 있습니다.", "ログインすると購入作品を確認できます。") : Player.T("No purchases in this category.", "이 카테고리에 구매한 항목이 없습니다.", "このカテゴリに購入した作品はありません。"),
                    AutoSize = true
                });
            cards.ResumeLayout();
        }
    }
}
