/*
 * Builds the library window: an account strip, a status line and three tabs, where two tabs host
 * catalog views and the third lists local wallpapers together with account and public catalog
 * wallpapers. RefreshStudio loads the profile, the first catalog page, up to 24 posters and the
 * product list in that order, and calls RefreshWorks after each stage so the list fills in step by
 * step. RefreshWorks rebuilds every row and thumbnail, then Details fills the side panel from
 * whichever kind of row is selected. The accountBusy flag and the pairing source keep refresh and
 * sign-in from overlapping. The life source cancels pending work when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace IxleVel {
  sealed class LibraryWindow : Form {
    readonly Button apply, export;
    readonly Action<Work> choose;
    readonly Action<string> openFile;
    readonly CatalogView games, apps;
    static string T(string en, string ko, string ja) => Player.T(en, ko, ja);
    static Label Display(string text, float size, FontStyle weight, Color color) => new Label { Text = text, AutoSize = true, Font = new Font("Segoe UI", size, weight), ForeColor = color, Margin = new Padding(0, 2, 0, 5) };
    /// <summary>
    /// Primary buttons get an accent fill with white text. Other buttons are white with ink text
    /// and a grey border.
    /// </summary>
    static Button ActionButton(string text, bool primary = false) => new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 5, 10, 5), FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Color.White, ForeColor = primary ? Color.White : Ink, Margin = new Padding(0, 0, 8, 6), FlatAppearance = { BorderColor = primary ? Accent : Color.FromArgb(196, 202, 199) } };
    Work current;
    readonly StudioAccount studio;
    readonly Action<string> chooseOwned;
    readonly Action disconnected;
    StudioProfile profile;
    CancellationTokenSource pairing;
    /// <summary>
    /// A null wallpapers list gives null from the lambda chain, and the == true comparison turns
    /// that into false.
    /// </summary>
    static bool Owned(StudioProfile p, string slug) => p != null && p.wallpapers?.Any(x => x.slug == slug) == true;
    /// <summary>
    /// "games" maps to tab 0 and "apps" to tab 1. Any other text, including an unexpected file
    /// content, selects the wallpapers tab.
    /// </summary>
    public void SelectSection(string section) => tabs.SelectedIndex = section == "games" ? 0 : section == "apps" ? 1 : 2;
    /// <summary>
    /// The built-in GoldenLine work is labelled as included. Otherwise a non-null RuntimeUrl marks
    /// a studio-linked work, and anything else counts as an offline copy.
    /// </summary>
    static string Source(Work work) => work.Key == Library.GoldenLine.Key
      ? T("Included", "기본 제공", "標準搭載")
      : work.RuntimeUrl != null ? T("Studio link", "스튜디오 연결", "スタジオ連携")
      : T("Offline edition", "오프라인 소장판", "オフライン版");
    readonly ListView items = new ListView();
    /// <summary>
    /// Owns the scaled bitmaps placed in thumbnails, so they can be disposed on every list rebuild
    /// and when the form closes.
    /// </summary>
    readonly List<Bitmap> previewImages = new List<Bitmap>();
    readonly ImageList thumbnails = new ImageList { ImageSize = new Size(64, 36), ColorDepth = ColorDepth.Depth32Bit };
    readonly Label detailTitle = new Label(), artist = new Label(), state = new Label(), rights = new Label();
    /// <summary>
    /// Holds the catalog pages loaded so far, merged and de-duplicated by slug. It starts empty so
    /// the Concat calls never see null.
    /// </summary>
    OwnedWallpaper[] publicWorks = new OwnedWallpaper[0];
    /// <summary>
    /// Caches raw poster bytes by slug across refreshes. LoadPosters skips slugs already here, and
    /// RefreshWorks decodes them again on each rebuild.
    /// </summary>
    readonly Dictionary<string, byte[]> posters = new Dictionary<string, byte[]>();
    /// <summary>
    /// Cancelled on FormClosed. Async methods pass its token and check it after each await before
    /// touching controls.
    /// </summary>
    readonly CancellationTokenSource life = new CancellationTokenSource();
    readonly Label identity = new Label(), dotBalance = new Label(), message = new Label();
    readonly Button sign = ActionButton("", false), refresh = ActionButton(T("Refresh", "새로고침", "更新"), false), topup = ActionButton(T("Add Dot ↗", "닷 충전 ↗", "ドットを追加 ↗"), false);
    readonly TabControl tabs = new TabControl();
    readonly Button more = ActionButton(T("Load more", "더 보기", "もっと見る"), false);
    /// <summary>
    /// The next catalog page number reported by the server. Null means no further pages and hides
    /// the load-more button.
    /// </summary>
    int? nextPage;
    /// <summary>
    /// True while a refresh or a sign-in/out runs. RefreshStudio and ToggleAccount return early
    /// while it is set.
    /// </summary>
    bool accountBusy;
    static readonly Color Paper = Color.White, Ink = Color.FromArgb(26, 28, 31), Accent = Color.FromArgb(30, 52, 76);

    /// <summary>
    /// Paints the balance mark as a filled circle with an arc over it. Its fixed coordinates fit
    /// the 27×32 size set in the constructor.
    /// </summary>
    sealed class DotMark : Control {
      protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var dot = new SolidBrush(Color.FromArgb(221, 74, 43))) e.Graphics.FillEllipse(dot, 4, 10, 12, 12);
        using (var mark = new Pen(Color.FromArgb(38, 62, 83), 2)) e.Graphics.DrawArc(mark, 8, 6, 14, 15, 253, 130);
      }
    }
    static string Dots() => T("Dot", "닷", "ドット");
    /// <summary>
    /// choose applies an installed Work, openFile receives a file path or an apply link,
    /// chooseOwned applies an account wallpaper by slug, and disconnected is invoked when the
    /// account is lost or signed out.
    /// </summary>
    public LibraryWindow(Icon icon, Action<Work> choose, Action<string> openFile, StudioAccount studio, Action<string> chooseOwned, Action disconnected) {
      this.studio = studio; this.chooseOwned = chooseOwned; this.disconnected = disconnected; this.choose = choose; this.openFile = openFile;
      Text = "Obvilia Studio"; Icon = icon;
      BackColor = Paper; ForeColor = Ink; Font = new Font("Segoe UI", 10); AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterScreen;
      MinimumSize = new Size(660, 500); ClientSize = new Size(990, 690);
      var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, BackColor = Color.White };
      root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      Controls.Add(root);
      var account = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(16, 12, 12, 5), Margin = Padding.Empty, BackColor = Color.White };
      var mark = new PictureBox { Size = new Size(56, 56), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 8, 0) };
      // The decoded image is copied into a new Bitmap. A GDI+ image from Image.FromStream needs
      // its stream for its whole life, and the copy lets both be disposed right away.
      using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Studio.Mark"))
      using (var image = Image.FromStream(source)) mark.Image = new Bitmap(image);
      // The copied bitmap is not disposed by the PictureBox itself, so it is released here.
      mark.Disposed += (sender, e) => mark.Image?.Dispose();
      account.Controls.Add(mark);
      var brand = Display("Obvilia Studio", 20, FontStyle.Bold, Ink); brand.Margin = new Padding(0, 9, 20, 4);
      account.Controls.Add(brand);
      identity.AutoSize = true; identity.Margin = new Padding(0, 20, 12, 5); account.Controls.Add(identity);
      var dotMark = new DotMark { Size = new Size(27, 32), Margin = new Padding(0, 12, 0, 0) }; account.Controls.Add(dotMark);
      dotBalance.AutoSize = true; dotBalance.Margin = new Padding(1, 20, 9, 5); account.Controls.Add(dotBalance);
      foreach (var button in new[] { topup, refresh, sign }) { button.Margin = new Padding(0, 9, 7, 3); account.Controls.Add(button); }
      root.Controls.Add(account, 0, 0);
      message.AutoSize = true; message.ForeColor = Accent; message.Margin = new Padding(20, 0, 10, 4); root.Controls.Add(message, 0, 1);
      tabs.Dock = DockStyle.Fill; tabs.Padding = new Point(17, 7); tabs.Margin = new Padding(12, 0, 12, 12);
      var gamePage = new TabPage(T("Games", "게임", "ゲーム")) { BackColor = Paper };
      var appPage = new TabPage(T("Apps", "앱", "アプリ")) { BackColor = Paper };
      var wallpaperPage = new TabPage(T("Wallpapers", "월페이퍼", "壁紙")) { BackColor = Paper };
      games = new CatalogView("game", OpenStudio); apps = new CatalogView("app", OpenStudio);
      gamePage.Controls.Add(games); appPage.Controls.Add(apps);
      // The wallpapers tab is the default when the saved-tab file is missing, unreadable or holds
      // unknown text.
      tabs.TabPages.AddRange(new[] { gamePage, appPage, wallpaperPage }); tabs.SelectedTab = wallpaperPage;
      var lastTab = Path.Combine(Library.Data, "studio-tab.txt");
      // The change handler is attached only after this restore, so restoring a saved tab does not
      // write the file again.
      try { if (File.Exists(lastTab)) SelectSection(File.ReadAllText(lastTab)); } catch (IOException) { }
      tabs.SelectedIndexChanged += (s, e) => {
        // Guards the array index below, for example against -1 when no tab is selected.
        if (tabs.SelectedIndex < 0 || tabs.SelectedIndex > 2) return;
        // Written without a trailing newline so SelectSection's exact string comparison matches on
        // the next start.
        try { Library.AtomicWrite(lastTab, System.Text.Encoding.UTF8.GetBytes(new[] { "games", "apps", "wallpapers" }[tabs.SelectedIndex])); } catch (IOException) { }
      };
      root.Controls.Add(tabs, 0, 2);
      var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
      body.RowStyles.Add(new RowStyle(SizeType.AutoSize)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      wallpaperPage.Controls.Add(body);
      sign.Click += async (s, e) => await ToggleAccount();
      refresh.Click += async (s, e) => await RefreshStudio();
      // Falls back to "/credits" when there is no profile or it has no wallet link. The button is
      // disabled while signed out.
      topup.Click += (s, e) => OpenStudio(profile?.wallet_url ?? "/credits");
      var headerActions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(18, 14, 12, 3), Margin = Padding.Empty };
      var importFile = ActionButton(T("Import file…", "파일 가져오기…", "ファイルを読み込む…"));
      importFile.Click += (s, e) => {
        using (var dialog = new OpenFileDialog { Filter = "IxleVel (*.obviliawall)|*.obviliawall", CheckFileExists = true })
          if (dialog.ShowDialog(this) == DialogResult.OK) openFile(dialog.FileName);
      };
      var library = ActionButton(T("My Studio library ↗", "내 스튜디오 보관함 ↗", "スタジオのライブラリ ↗"));
      library.Click += (s, e) => OpenStudio("/wallpapers/library");
      var browse = ActionButton(T("Browse wallpapers ↗", "월페이퍼 둘러보기 ↗", "壁紙を探す ↗"));
      browse.Click += (s, e) => OpenStudio("/wallpapers");
      more.Visible = false;
      // The nextPage check stops a late click from running after the last page has been reached.
      more.Click += async (s, e) => { if (nextPage != null) await LoadNext(); };
      headerActions.Controls.AddRange(new Control[] { importFile, library, browse, more });
      body.Controls.Add(headerActions, 0, 0);
      items.SmallImageList = thumbnails; items.View = View.Details; items.Dock = DockStyle.Fill; items.FullRowSelect = true; items.HideSelection = false; items.MultiSelect = false; items.BorderStyle = BorderStyle.FixedSingle; items.Margin = new Padding(18, 2, 18, 12); items.BackColor = Color.White; items.ForeColor = Ink;
      items.AccessibleName = T("Installed wallpapers", "설치한 월페이퍼", "インストール済みの壁紙");
      items.Columns.Add(T("Wallpaper", "월페이퍼", "壁紙"), 280); items.Columns.Add(T("Artist", "제작자", "作者"), 170); items.Columns.Add(T("Edition", "이용 방식", "エディション"), 150);
      // Splits the width minus 24 pixels as 46/27/27 percent. For example, client width 624 gives
      // w = 600, so the columns become 276, 162 and 162. Widths of 100 or less are left unchanged.
      items.Resize += (s, e) => { int w = items.ClientSize.Width - 24; if (w > 100) { items.Columns[0].Width = w * 46 / 100; items.Columns[1].Width = w * 27 / 100; items.Columns[2].Width = w * 27 / 100; } };
      items.SelectedIndexChanged += delegate { Details(); };
      items.ItemActivate += delegate { ActivateSelected(); };
      body.Controls.Add(items, 0, 1);
      var side = new TableLayoutPanel { ColumnCount = 1, RowCount = 5, Dock = DockStyle.Fill, AutoSize = true, BackColor = Color.White, Padding = new Padding(19, 9, 16, 8), Margin = Padding.Empty };
      detailTitle.AutoSize = true; detailTitle.Font = new Font("Segoe UI", 14, FontStyle.Bold); artist.AutoSize = true; state.AutoSize = true; state.ForeColor = Accent; rights.ForeColor = Color.DimGray; rights.AutoSize = false; rights.Dock = DockStyle.Fill; rights.AutoEllipsis = true; rights.Height = 22;
      side.Controls.Add(detailTitle, 0, 0); side.Controls.Add(artist, 0, 1); side.Controls.Add(state, 0, 2); side.Controls.Add(rights, 0, 3);
      var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
      apply = ActionButton(T("Apply to desktop", "바탕화면에 적용", "デスクトップに適用"), true);
      export = ActionButton(T("Export file…", "파일 내보내기…", "ファイルを書き出す…"));
      var ownership = ActionButton(T("License", "라이선스", "ライセンス"));
      apply.Click += (s, e) => ActivateSelected(); export.Click += (s, e) => ExportSelected();
      // For a catalog row this opens its studio page. For a local work it shows the rights text
      // and the source notices.
      ownership.Click += (s, e) => { var selected = Selected; if (selected == null && Cloud != null) { OpenStudio(Cloud.url); return; } if (selected != null) MessageBox.Show(this, selected.Rights + "\n\n" + selected.Source?.notices, selected.Title, MessageBoxButtons.OK, MessageBoxIcon.Information); };
      actions.Controls.AddRange(new Control[] { apply, export, ownership });
      side.Controls.Add(actions, 0, 4);
      body.Controls.Add(side, 0, 2);
      // Details runs first so the side panel matches the initial selection before the network
      // refresh starts.
      Shown += async delegate { items.Focus(); Details(); await RefreshStudio(); };
      UpdateAccount();
      // Cancelling life and pairing makes pending awaits stop touching the disposed form. The
      // thumbnail bitmaps are released here as well.
      FormClosed += (s, e) => { life.Cancel(); pairing?.Cancel(); thumbnails.Dispose(); foreach (var image in previewImages) image.Dispose(); };
    }
    /// <summary>
    /// Identity uses the user name, then the email, then a generic label that depends on the
    /// connection. The balance shows a dash without a profile.
    /// </summary>
    void UpdateAccount() {
      bool connected = studio.Connected;
      identity.Text = (string.IsNullOrWhiteSpace(profile?.user?.name) ? profile?.user?.email : profile.user.name) ?? (connected ? T("Studio account", "스튜디오 계정", "スタジオアカウント") : T("Guest", "게스트", "ゲスト"));
      dotBalance.Text = (profile == null ? "—" : profile.balance.ToString("N0")) + " " + Dots();
      sign.Text = pairing != null ? T("Cancel", "취소", "キャンセル") : connected ? T("Sign out", "로그아웃", "ログアウト") : T("Sign in", "로그인", "ログイン");
      // While pairing, the sign button stays enabled even though accountBusy is set, so it can
      // serve as Cancel.
      sign.Enabled = !accountBusy || pairing != null;
      refresh.Enabled = !accountBusy;
      topup.Enabled = connected;
    }
    async System.Threading.Tasks.Task RefreshStudio() {
      // Returns at once while another account operation runs or after the form has closed.
      if (accountBusy || life.IsCancellationRequested) return;
      accountBusy = true; UpdateAccount(); message.Text = "";
      try {
        var latest = await studio.Profile(life.Token);
        if (life.IsCancellationRequested) return;
        // A profile that was present but now comes back null counts as a lost connection, so the
        // owner is told through disconnected.
        if (profile != null && latest == null) disconnected();
        profile = latest;
        games.ShowAccount(profile); apps.ShowAccount(profile);
        // Passing current keeps the applied work marked and preferred for selection while the rows
        // are rebuilt.
        RefreshWorks(current);
        var page = await StudioAccount.Catalog(1, life.Token);
        publicWorks = page.wallpapers ?? new OwnedWallpaper[0]; nextPage = page.next; more.Visible = nextPage != null;
        if (life.IsCancellationRequested) return;
        RefreshWorks(current);
        // Posters are fetched for the union of public and owned wallpapers. Nulls are dropped, the
        // first entry per slug is kept, and at most 24 are taken.
        await LoadPosters(publicWorks.Concat(profile?.wallpapers ?? new OwnedWallpaper[0]).Where(x => x != null).GroupBy(x => x.slug).Select(g => g.First()).Take(24));
        if (life.IsCancellationRequested) return;
        RefreshWorks(current);
        var products = await StudioAccount.Products(life.Token);
        if (life.IsCancellationRequested) return;
        games.UpdateCatalog(products.products); apps.UpdateCatalog(products.products);
      } catch (Exception) when (!life.IsCancellationRequested) {
        message.Text = T("Studio connection unavailable. Refresh to try again.", "스튜디오 연결을 확인하고 새로고침하세요.", "スタジオに接続できません。更新して再試行してください。");
      } catch (Exception) when (life.IsCancellationRequested) {
      } catch (OperationCanceledException) { }
      finally { accountBusy = false; if (!IsDisposed) UpdateAccount(); }
    }
    /// <summary>
    /// Appends the next catalog page. The merge keeps the first entry per slug, so earlier pages
    /// win over duplicates.
    /// </summary>
    async System.Threading.Tasks.Task LoadNext() {
      if (nextPage == null) return;
      more.Enabled = false;
      try {
        var page = await StudioAccount.Catalog(nextPage.Value, life.Token);
        if (life.IsCancellationRequested) return;
        var next = (page.wallpapers ?? new OwnedWallpaper[0]).Where(x => x != null).ToArray();
        publicWorks = publicWorks.Concat(next).Where(x => x != null).GroupBy(x => x.slug).Select(g => g.First()).ToArray();
        nextPage = page.next; more.Visible = nextPage != null;
        RefreshWorks(current);
        // Only the new page's posters are requested, and the list is rebuilt again once they
        // arrive.
        await LoadPosters(next);
        if (!life.IsCancellationRequested) RefreshWorks(current);
      } catch (Exception) { if (!IsDisposed) message.Text = T("Could not load the next page.", "다음 페이지를 불러오지 못했습니다.", "次のページを読み込めませんでした。"); }
      finally { if (!IsDisposed) more.Enabled = true; }
    }
    /// <summary>
    /// Runs at most four downloads at once. Works with no slug, no poster or an already cached slug
    /// are skipped. A null result is not cached, so it is requested again on a later call.
    /// </summary>
    async System.Threading.Tasks.Task LoadPosters(IEnumerable<OwnedWallpaper> works) {
      using (var slots = new SemaphoreSlim(4)) {
        await System.Threading.Tasks.Task.WhenAll(works.Where(w => !string.IsNullOrEmpty(w.slug) && !string.IsNullOrEmpty(w.poster) && !posters.ContainsKey(w.slug)).Select(async w => {
          // A cancelled wait throws outside the try, so cancellation while queued reaches the
          // caller through WhenAll.
          await slots.WaitAsync(life.Token);
          try { var bytes = await StudioAccount.Poster(w.poster, life.Token); if (bytes != null) posters[w.slug] = bytes; }
          catch (Exception e) when (e is HttpRequestException || e is IOException || e is OperationCanceledException) { }
          finally { slots.Release(); }
        }));
      }
    }
    /// <summary>
    /// The same button cancels a pairing in progress, signs out when connected, or starts a
    /// device-code sign-in.
    /// </summary>
    async System.Threading.Tasks.Task ToggleAccount() {
      if (pairing != null) { pairing.Cancel(); return; }
      if (accountBusy) return;
      accountBusy = true; message.Text = "";
      try {
        if (studio.Connected) {
          // Local state is cleared before the revoke call is awaited, so the window shows signed
          // out even if the server call fails.
          var revoke = studio.SignOut(); profile = null; disconnected(); games.ShowAccount(null); apps.ShowAccount(null); RefreshWorks(current); UpdateAccount();
          try { await revoke; } catch (Exception) { if (!IsDisposed) message.Text = T("Signed out here. Server revocation could not be confirmed.", "이 기기에서 로그아웃했습니다. 서버 연결 해제는 확인되지 않았습니다.", "この端末からログアウトしました。サーバー側の解除は確認できませんでした。"); }
          return;
        }
        // Linked to life, so closing the form also ends the pairing. The source must be set before
        // UpdateAccount so the button reads Cancel.
        pairing = CancellationTokenSource.CreateLinkedTokenSource(life.Token); UpdateAccount();
        // Begin supplies the user code and verification URI. The code is shown here and the
        // browser is opened, and Complete then waits for confirmation under the pairing token.
        var beginning = await studio.Begin(pairing.Token); if (life.IsCancellationRequested) return;
        message.Text = T("Confirm this code in your browser", "브라우저에서 이 코드를 확인하세요", "ブラウザーでこのコードを確認してください") + "   " + beginning.user_code;
        OpenStudio(beginning.verification_uri);
        await studio.Complete(beginning, pairing.Token); if (life.IsCancellationRequested) return;
        message.Text = ""; profile = await studio.Profile(life.Token); if (life.IsCancellationRequested) return;
        games.ShowAccount(profile); apps.ShowAccount(profile); RefreshWorks(current);
      } catch (OperationCanceledException) { if (!IsDisposed) message.Text = ""; }
      catch (Exception) { if (!IsDisposed) message.Text = T("Sign-in did not finish. Try again.", "로그인을 완료하지 못했습니다. 다시 시도하세요.", "ログインを完了できませんでした。もう一度お試しください。"); }
      finally { pairing?.Dispose(); pairing = null; accountBusy = false; if (!IsDisposed) UpdateAccount(); }
    }
    /// <summary>
    /// A local work goes to choose. An owned wallpaper, or a free one while connected, goes to
    /// chooseOwned. A free one while signed out is sent as an apply link, and anything else opens
    /// its studio page.
    /// </summary>
    void ActivateSelected() {
      Work installed = Selected;
      if (installed != null) { choose(installed); return; }
      OwnedWallpaper cloud = Cloud; if (cloud == null) return;
      if (Owned(profile, cloud.slug) || (cloud.free && studio.Connected)) { chooseOwned(cloud.slug); return; }
      // Only slugs of 1 to 90 letters, digits, '_' or '-' build the apply link. For example,
      // "sunset-01" qualifies, while "a b" falls through to the studio page.
      if (cloud.free && System.Text.RegularExpressions.Regex.IsMatch(cloud.slug, @"^[A-Za-z0-9_-]{1,90}$"))
        openFile("ixlevel://apply?url=" + Uri.EscapeDataString("https://studio.obvilia.example/wallpapers/community/" + cloud.slug + "/live"));
      else OpenStudio(cloud.url);
    }
    /// <summary>
    /// When the UI language is Korean or Japanese and the link has no lang key, a lang parameter is
    /// appended. For example, "?tab=x" becomes "tab=x&amp;lang=ko". Any failure is reported in a
    /// message box.
    /// </summary>
    void OpenStudio(string path) {
      var language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
      try {
        var uri = new UriBuilder(StudioAccount.StudioUri(path));
        if ((language == "ko" || language == "ja") && !System.Web.HttpUtility.ParseQueryString(uri.Query).AllKeys.Contains("lang"))
          uri.Query = (uri.Query.Length > 1 ? uri.Query.Substring(1) + "&" : "") + "lang=" + language;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.Uri.AbsoluteUri) { UseShellExecute = true });
      } catch (Exception failure) { MessageBox.Show(this, failure.Message, Text); }
    }
    /// <summary>
    /// Each row's Tag holds either a Work or an OwnedWallpaper, so at most one of Selected and
    /// Cloud is non-null.
    /// </summary>
    Work Selected => items.SelectedItems.Count == 0 ? null : items.SelectedItems[0].Tag as Work;
    OwnedWallpaper Cloud => items.SelectedItems.Count == 0 ? null : items.SelectedItems[0].Tag as OwnedWallpaper;
    /// <summary>
    /// Rebuilds the list from scratch. Local works come first, sorted by title ignoring case.
    /// Account wallpapers come before public ones, so the owned entry wins when a slug appears in
    /// both. The previous selection is restored where possible, otherwise the first row is chosen.
    /// </summary>
    public void RefreshWorks(Work active) {
      current = active;
      Work before = Selected;
      OwnedWallpaper previous = Cloud;
      items.BeginUpdate(); items.Items.Clear(); thumbnails.Images.Clear(); foreach (var image in previewImages) image.Dispose(); previewImages.Clear(); ListViewItem selection = null;
      foreach (var work in Library.Installed().Concat(Library.Linked()).OrderBy(w => w.Title, StringComparer.CurrentCultureIgnoreCase)) {
        var row = new ListViewItem(new[] { work.Title, work.Creator, Source(work) }) { Tag = work };
        string preview = Library.Thumbnail(work);
        // A preview that fails to load or decode leaves the row without an image.
        if (File.Exists(preview))
          try { using (var source = Image.FromFile(preview))
            { var scaled = new Bitmap(source, thumbnails.ImageSize); previewImages.Add(scaled); thumbnails.Images.Add(scaled); row.ImageIndex = thumbnails.Images.Count - 1; } }
          catch (Exception e) when (e is IOException || e is ArgumentException || e is OutOfMemoryException) { }
        items.Items.Add(row);
        // A local row matching the active work takes priority. Otherwise the first row matching
        // the previously selected work is used.
        if (Same(work, active) || (selection == null && Same(work, before))) selection = row;
      }
      foreach (var work in (profile?.wallpapers ?? new OwnedWallpaper[0]).Concat(publicWorks).Where(x => x != null && !string.IsNullOrWhiteSpace(x.slug)).GroupBy(x => x.slug).Select(g => g.First())) {
        // The slug "golden-line" is never listed as a catalog row.
        if (work.slug == "golden-line") continue;
        // The label precedence is owned, then free, then the price in Dots, then the generic
        // studio label.
        string access = Owned(profile, work.slug) ? T("In my account", "계정 보유작", "アカウント所有") : work.free ? T("Free", "무료", "無料") : work.credits != null ? work.credits + " " + Dots() : T("Studio", "스튜디오", "スタジオ");
        var row = new ListViewItem(new[] { work.title, work.creator ?? "", access }) { Tag = work };
        if (posters.TryGetValue(work.slug, out byte[] imageBytes)) try { using (var stream = new MemoryStream(imageBytes)) using (var source = Image.FromStream(stream)) { var scaled = new Bitmap(source, thumbnails.ImageSize); previewImages.Add(scaled); thumbnails.Images.Add(scaled); row.ImageIndex = thumbnails.Images.Count - 1; } } catch (ArgumentException) { }
        items.Items.Add(row);
        // A catalog row overrides any local choice when it matches the previously selected catalog
        // slug. With no previous catalog selection, it also overrides when it matches the active
        // work's AccountSlug.
        if (work.slug == previous?.slug || (previous == null && work.slug == current?.AccountSlug)) selection = row;
      }
      if (selection == null && items.Items.Count > 0) selection = items.Items[0];
      if (selection != null) { selection.Selected = true; selection.Focused = true; }
      items.EndUpdate(); Details();
    }
    /// <summary>
    /// Both the key and the runtime link must match, so an offline copy and a linked copy with the
    /// same key count as different works.
    /// </summary>
    static bool Same(Work a, Work b) => a != null && b != null && a.Key == b.Key && a.RuntimeUrl == b.RuntimeUrl;
    /// <summary>
    /// Catalog rows never allow export, and Apply reads as a studio link unless the wallpaper is
    /// owned or free. For local rows, export is enabled only for offline works without a
    /// RuntimeUrl.
    /// </summary>
    void Details() {
      OwnedWallpaper cloud = Cloud;
      if (cloud != null) {
        bool owned = Owned(profile, cloud.slug); detailTitle.Text = cloud.title; artist.Text = cloud.creator ?? ""; state.Text = owned ? T("In my account", "내 계정 보유작", "アカウント所有") : cloud.free ? T("Free", "무료", "無料") : cloud.credits != null ? cloud.credits + " " + Dots() : ""; rights.Text = "";
        apply.Text = owned || cloud.free ? T("Apply to desktop", "바탕화면에 적용", "デスクトップに適用") : T("View in Studio ↗", "스튜디오에서 보기 ↗", "スタジオで開く ↗");
        apply.Enabled = true; export.Enabled = false; return;
      }
      apply.Text = T("Apply to desktop", "바탕화면에 적용", "デスクトップに適用");
      Work work = Selected;
      detailTitle.Text = work?.Title ?? "";
      artist.Text = work?.Creator ?? "";
      rights.Text = work?.Rights ?? "";
      state.Text = work == null ? "" : Source(work) + (Same(work, current) ? " · " + T("On desktop", "현재 적용 중", "適用中") : "");
      apply.Enabled = work != null;
      export.Enabled = work != null && work.RuntimeUrl == null;
    }
    /// <summary>
    /// Linked works are skipped, matching the disabled export button in Details.
    /// </summary>
    void ExportSelected() {
      Work work = Selected; if (work == null || work.RuntimeUrl != null) return;
      // Each invalid file-name character becomes '_', so "A/B" is suggested as "A_B.obviliawall".
      string name = string.Concat(work.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
      using (var dialog = new SaveFileDialog { Filter = "IxleVel (*.obviliawall)|*.obviliawall", FileName = name + ".obviliawall", DefaultExt = "obviliawall", AddExtension = true }) {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The success note replaces the state line until the next call to Details.
        try { Library.AtomicWrite(dialog.FileName, Library.Export(work)); state.Text = T("Exported", "내보내기 완료", "書き出しました") + " · " + Path.GetFileName(dialog.FileName); }
        catch (Exception failure) { MessageBox.Show(this, failure.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
      }
    }
  }
}
