/*
 * Builds the launcher window in code and decides which pane is shown, falling back to the sign-in
 * pane whenever no session is signed in. BuildShell lays out a two-column grid: a sidebar with a
 * logo, collapsible navigation groups and a stamp, a main area that stacks the web view and the
 * panes, and a bottom bar with status, file check, options and play. Navigation commands map to
 * buttons in `navigation` and to group-opening actions in `revealMenu`, so SelectNavigation can
 * highlight one button and expand its group. Account data comes from AttestedSessionRequest, which
 * posts form fields and rejects successful answers whose catalog or script fields differ from
 * local values. AttestedLoadPanel and LockAccount share a generation counter, so only the newest
 * answer reaches the web view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MivaBex
{
    public partial class Launcher : Form
    {
        /// <summary>
        /// Configures and parents the existing view, pane and button fields, and fills
        /// `navigation`, `revealMenu` and `accountMenu`. SelectNavigation, ShowLauncher and
        /// LockAccount read these, so this must run before any of them is called.
        /// </summary>
        private void BuildShell()
        {
            DoubleBuffered = true;
            // The grid is not docked, and no bounds are set in this method; `shellGrid` keeps the
            // reference to it.
            var grid = new TableLayoutPanel { Dock = DockStyle.None, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = BackColor };
            shellGrid = grid;
            // Column 0 is the fixed-width sidebar and column 1 takes the remaining width. The
            // second row is a fixed 100 px strip for the bottom bar.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SidebarWidth));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            Controls.Add(grid);

            var rail = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, BackColor = Color.FromArgb(5, 20, 33), Padding = new Padding(8, 12, 8, 10), Margin = Padding.Empty };
            rail.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            rail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rail.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            grid.Controls.Add(rail, 0, 0);
            // The rail spans both rows so the sidebar runs the full height, while the bottom bar
            // (added at column 1, row 1) sits only under the main area.
            grid.SetRowSpan(rail, 2);
            var logo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(10, 10, 10, 18) };
            string logoPath = Path.Combine(baseDir, "ui", "assets", "mubeyond-j-logo.png");
            // The decoded image is copied into a new Bitmap so the file stream can be closed; GDI+
            // needs the source stream kept open for an image made by FromStream. On any failure
            // the box stays empty and only gets an accessible name.
            try { using (var stream = File.OpenRead(logoPath)) using (Image image = Image.FromStream(stream)) logo.Image = new Bitmap(image); }
            catch { logo.AccessibleName = "MU Beyond"; }
            rail.Controls.Add(logo, 0, 0);
            var menu = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Margin = Padding.Empty };
            rail.Controls.Add(menu, 0, 1);
            accountMenu = menu;
            // The navigation menu starts hidden; LockAccount hides it again on every sign-out.
            menu.Visible = false;
            // Each item is a pair of command key and button label. Only the first group starts
            // expanded.
            AddMenuGroup(menu, "ACCOUNT", new[] { new[] { "account", "MY ACCOUNT" }, new[] { "gameaccounts", "GAME ACCOUNTS" }, new[] { "characters", "MY CHARACTERS" }, new[] { "store", "WCOIN & VIP" } }, true);
            AddMenuGroup(menu, "ADVENTURE", new[] { new[] { "adventure", "PASSES & QUESTS" }, new[] { "rewards", "REWARD VAULT" }, new[] { "treasure", "TREASURE" }, new[] { "donatequests", "DONATION QUESTS" } }, false);
            AddMenuGroup(menu, "REALM", new[] { new[] { "systems", "REALM SYSTEMS" }, new[] { "guides", "GUIDES" }, new[] { "rankings", "RANKINGS" } }, false);
            var editionStamp = new Label { Dock = DockStyle.Fill, Text = "SEASON 22 · PART 2\nPLAYER LAUNCHER 1.3.1", ForeColor = Color.FromArgb(115, 163, 186), Font = new Font("Segoe UI", 8F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            rail.Controls.Add(editionStamp, 0, 2);

            var main = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            grid.Controls.Add(main, 1, 0);
            // Controls added earlier sit higher in the WinForms z-order, so the view starts in
            // front and loginPane at the back. ShowLauncher and LockAccount then pick the visible
            // pane with BringToFront.
            view.Dock = DockStyle.Fill;
            main.Controls.Add(view);
            main.Controls.Add(accountPane);
            main.Controls.Add(optionsPane);
            main.Controls.Add(standalonePane);
            main.Controls.Add(loginPane);
            BuildStandaloneLogin();

            // The account pane has a 50 px native toolbar row above a web view that fills the
            // rest.
            var accountHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
            accountHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            accountHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            accountPane.Controls.Add(accountHost);
            accountView.Dock = DockStyle.Fill;
            accountView.Margin = Padding.Empty;
            accountHost.Controls.Add(accountView, 0, 1);
            var nativeToolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, BackColor = Color.FromArgb(7, 26, 42), Padding = new Padding(8) };
            nativeToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
            nativeToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            nativeToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            accountHost.Controls.Add(nativeToolbar, 0, 0);
            var leftTools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            nativeToolbar.Controls.Add(leftTools, 0, 0);
            // accountInitialized guards these buttons because CoreWebView2 is null until the web
            // view has finished initializing.
            leftTools.Controls.Add(ButtonFor("‹", 38, () => { if (accountInitialized && accountView.CoreWebView2.CanGoBack) accountView.CoreWebView2.GoBack(); }));
            leftTools.Controls.Add(ButtonFor("↻", 34, () => { if (accountInitialized) accountView.Reload(); }));
            leftTools.Controls.Add(ButtonFor("HOME", 65, ShowLauncher));
            var rightTools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
            nativeToolbar.Controls.Add(rightTools, 2, 0);
            var browserOut = ButtonFor("BROWSER ↗", 92, OpenRealmInBrowser);
            rightTools.Controls.Add(browserOut);
            paymentContinue.Text = "CONTINUE PAYMENT ↗"; paymentContinue.Width = 190; paymentContinue.Height = 34;
            paymentContinue.Margin = new Padding(4); paymentContinue.Visible = false;
            // The pending URL is taken and cleared, and the button hidden, before opening it, so a
            // second click cannot open the same URL again. The call passes userInitiated = true to
            // the navigation policy.
            paymentContinue.Click += (sender, args) => { string url = pendingPayment; pendingPayment = null; paymentContinue.Visible = false; if (url != null) OpenApprovedExternal(url, true); };
            rightTools.Controls.Add(paymentContinue);
            webStatus.Dock = DockStyle.Fill; webStatus.Text = "MU BEYOND"; webStatus.ForeColor = Color.FromArgb(157, 204, 224);
            webStatus.Font = new Font("Segoe UI", 8F, FontStyle.Bold); webStatus.TextAlign = ContentAlignment.MiddleCenter; webStatus.AutoEllipsis = true;
            nativeToolbar.Controls.Add(webStatus, 1, 0);

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(18, 12, 18, 12), BackColor = Color.FromArgb(5, 21, 35) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
            grid.Controls.Add(bottom, 1, 1);

            nativePlay.Text = "PLAY"; nativePlay.Dock = DockStyle.Fill; nativePlay.Margin = Padding.Empty;
            nativePlay.Font = new Font("Segoe UI", 13F, FontStyle.Bold); nativePlay.ForeColor = Color.FromArgb(223, 247, 255);
            // Clicking disables the button and shows the opening state before awaiting PlayAsync.
            // The finally block resets text and colour only if `busy` is not still set, so an
            // ongoing operation keeps the button in its busy look; RefreshNativeControls then
            // recomputes Enabled.
            nativePlay.Enabled = false; nativePlay.Click += async (sender, args) => {
                nativePlay.Enabled = false; nativePlay.Text = "OPEN ♡"; nativePlay.BackColor = Color.FromArgb(144, 16, 45);
                try { await PlayAsync(); } finally { if (!busy) { nativePlay.Text = "PLAY"; nativePlay.BackColor = Color.Transparent; RefreshNativeControls(); } }
            };
            bottom.Controls.Add(nativePlay, 3, 0);
            var optionsButton = ButtonFor("OPTIONS", 74, ShowOptions);
            optionsButton.Dock = DockStyle.Fill;
            optionsButton.Margin = new Padding(2, 0, 6, 0);
            bottom.Controls.Add(optionsButton, 2, 0);
            // Registering the options button lets SelectNavigation highlight it like a menu entry.
            navigation["options"] = optionsButton;
            var folderBox = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 0, 8, 0), Margin = Padding.Empty };
            nativeChoose.Text = "CLIENT FOLDER"; nativeChoose.Width = 88; nativeChoose.Height = 30;
            nativeChoose.Click += async (sender, args) => await ChooseFolderAsync();
            nativeUpdate.Text = "CHECK FILES"; nativeUpdate.Width = 88; nativeUpdate.Height = 30;
            nativeUpdate.Click += async (sender, args) => await UpdateAsync();
            nativeChoose.Visible = false;
            folderBox.Controls.Add(nativeUpdate);
            bottom.Controls.Add(folderBox, 1, 0);
            // Status column rows: title (23 px), detail (remaining height), progress bar (5 px).
            var statusBox = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(0, 5, 16, 3), Margin = Padding.Empty };
            statusBox.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            statusBox.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            statusBox.RowStyles.Add(new RowStyle(SizeType.Absolute, 5));
            nativeTitle.Dock = DockStyle.Fill; nativeTitle.Text = "Connecting to MU Beyond";
            nativeTitle.Font = new Font("Segoe UI", 11F, FontStyle.Bold); nativeTitle.ForeColor = Color.FromArgb(215, 242, 255); nativeTitle.AutoEllipsis = true;
            nativeDetail.Dock = DockStyle.Fill; nativeDetail.Text = "Your heroes. Your rewards. Your realm.";
            nativeDetail.Font = new Font("Segoe UI", 9F); nativeDetail.ForeColor = Color.FromArgb(139, 183, 205); nativeDetail.AutoEllipsis = true;
            nativeProgress.Dock = DockStyle.Fill; nativeProgress.Margin = Padding.Empty;
            statusBox.Controls.Add(nativeTitle, 0, 0); statusBox.Controls.Add(nativeDetail, 0, 1); statusBox.Controls.Add(nativeProgress, 0, 2);
            bottom.Controls.Add(statusBox, 0, 0);
            // When no button is registered under a command, as with home in this method,
            // SelectNavigation clears every highlight.
            SelectNavigation("home");
        }

        /// <summary>
        /// Makes one collapsible group: a header button plus one child button per item, inside a
        /// panel whose height is animated by a timer. Collapsed height is 36 px, and expanded
        /// height is 36 + 42 per item; with 4 items that is 204. Each child's command is recorded
        /// in `navigation` and `revealMenu`.
        /// </summary>
        private void AddMenuGroup(FlowLayoutPanel menu, string title, string[][] items, bool initiallyOpen)
        {
            var group = new Panel { Width = 142, Height = 36, Margin = new Padding(0, 3, 0, 5) };
            // The header's own action does nothing; toggling is done by the Click handler attached
            // below.
            var head = ButtonFor((initiallyOpen ? "▾  " : "▸  ") + title, 138, () => { });
            head.Height = 32; head.Location = Point.Empty;
            group.Controls.Add(head);
            var expanded = initiallyOpen;
            int target = 36 + items.Length * 42;
            var slide = new System.Windows.Forms.Timer { Interval = 16 };
            // reveal only ever expands. Navigating to a command opens its group but never closes
            // it.
            Action reveal = () => { expanded = true; slide.Start(); };
            slide.Tick += (sender, args) => {
                // Expanding grows 12 px per 16 ms tick and collapsing shrinks 16 px, clamped to
                // the bounds. For 4 items, opening 36 → 204 takes 14 ticks, and closing takes 11
                // ticks, the last one clamped to 36.
                int next = expanded ? group.Height + 12 : group.Height - 16;
                if (expanded) group.Height = Math.Min(target, next); else group.Height = Math.Max(36, next);
                // The timer stops once either bound is reached. With zero items the target equals
                // 36, so it stops on the first tick.
                if (group.Height == target || group.Height == 36) slide.Stop();
            };
            head.Click += (sender, args) => { expanded = !expanded; slide.Start(); head.Text = (expanded ? "▾  " : "▸  ") + title; head.Invalidate(); };
            for (int i = 0; i < items.Length; i++)
            {
                // The command is copied into a local so each lambda captures its own value rather
                // than the shared loop variable `i`.
                string command = items[i][0];
                var child = ButtonFor(items[i][1], 135, () => ActivateNavigation(command));
                child.SetBounds(3, 36 + i * 42, 135, 37);
                child.AccessibleName = items[i][1];
                // A command key repeated across groups overwrites the earlier entry, so the last
                // group added wins.
                navigation[command] = child;
                revealMenu[command] = reveal;
                group.Controls.Add(child);
            }
            // The initial height is applied directly, without animation.
            group.Height = expanded ? target : 36;
            // Disposing the group stops its timer and removes its commands from `revealMenu`.
            group.Disposed += (sender, args) => { slide.Dispose(); foreach (var item in items) revealMenu.Remove(item[0]); };
            menu.Controls.Add(group);
        }

        /// <summary>
        /// First expands the group holding the command, if any. It then marks Selected on just the
        /// matching button and invalidates every button so their painting updates.
        /// </summary>
        private void SelectNavigation(string command)
        {
            Action reveal;
            if (revealMenu.TryGetValue(command, out reveal)) reveal();
            foreach (var kvp in navigation) { kvp.Value.Selected = kvp.Key == command; kvp.Value.Invalidate(); }
        }
        private void ShowLauncher()
        {
            // Without a session the launcher is not shown; LockAccount switches to the sign-in
            // pane.
            if (!signedIn) { LockAccount(); return; }
            loginPane.Visible = false; standalonePane.Visible = false; optionsPane.Visible = false; accountPane.Visible = false;
            // Returning home drops any pending payment URL and hides its continue button.
            view.Visible = true; view.BringToFront(); pendingPayment = null; paymentContinue.Visible = false; SelectNavigation("home");
        }

        private void WebNotice(string text)
        {
            // Status updates can arrive from async continuations after the form closes, so text is
            // written only while the form is open and not disposed.
            if (!closed && !IsDisposed) webStatus.Text = text;
        }
        private void RefreshNativeControls()
        {
            // Play needs a signed-in session, a can-play report, no busy operation and no account
            // change in progress. The folder and update buttons depend only on `busy`.
            nativePlay.Enabled = signedIn && canPlayReported && !busy && !accountMutation;
            nativeChoose.Enabled = !busy; nativeUpdate.Enabled = !busy;
        }

        private void OpenApprovedExternal(string url, bool userInitiated)
        {
            // NavigationPolicy decides whether the URL may leave the app; a refusal returns
            // silently.
            if (!NavigationPolicy.CanOpenExternal(url, userInitiated)) return;
            try
            {
                // Shell execution hands the URL to the system's default handler. Any failure is
                // turned into a status notice.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                WebNotice("Continue securely in your browser. Your account stays open here.");
            }
            catch { WebNotice("Your browser could not be opened. Try again."); }
        }

        private void OpenRealmInBrowser()
        {
            // Uses the account view's current address, or Origin when nothing has loaded yet. It
            // only opens addresses that IsRealmUri accepts.
            string url = accountView.Source == null ? Origin : accountView.Source.AbsoluteUri;
            if (NavigationPolicy.IsRealmUri(url)) try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { WebNotice("Your browser could not be opened. Try again."); }
        }

        /// <summary>
        /// Applies the same restrictions to every web view. `remote` decides two things: web
        /// messages are enabled only for non-remote content, and downloads are allowed only for
        /// remote content from a realm URI.
        /// </summary>
        private void ConfigureBrowser(CoreWebView2 core, bool remote)
        {
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = !remote;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Every permission request is denied, certificate errors cancel the navigation, and
            // external URI schemes are never launched.
            core.PermissionRequested += (sender, args) => args.State = CoreWebView2PermissionState.Deny;
            core.ServerCertificateErrorDetected += (sender, args) => args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            core.LaunchingExternalUriScheme += (sender, args) => args.Cancel = true;
            core.DownloadStarting += (sender, args) => {
                if (!remote || !NavigationPolicy.IsRealmUri(args.DownloadOperation.Uri)) { args.Cancel = true; return; }
                // Path.GetFileName strips any directory part from the suggested name, so the file
                // stays inside the downloads folder. A blank suggestion falls back to a fixed
                // name.
                string file = string.IsNullOrWhiteSpace(args.DownloadOperation.SuggestedFileName) ? "realm-download.bin" : Path.GetFileName(args.DownloadOperation.SuggestedFileName);
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MU Beyond J", "Downloads");
                // CreateDirectory does nothing if the folder already exists, so it is safe to call
                // on every download.
                Directory.CreateDirectory(folder);
                args.ResultFilePath = Path.Combine(folder, file);
            };
        }

        private void LockAccount()
        {
            // Incrementing both generation counters makes any in-flight AttestedLoadPanel discard
            // its result. The CSRF tokens and snapshots are cleared along with the session.
            sessionGeneration++; panelGeneration++; claimCsrf = null; switchCsrf = null; addCsrf = null; panelSnapshot = null;
            signedIn = false; sessionSnapshot = null; if (accountMenu != null) accountMenu.Visible = false;
            optionsPane.Visible = false; accountPane.Visible = false; standalonePane.Visible = false;
            view.Visible = false; loginPane.Visible = true; loginPane.BringToFront(); RefreshNativeControls();
        }

        /// <summary>
        /// Posts multipart fields to the session endpoint on NativeRuntime.Origin, which must end
        /// with a slash because paths are appended directly. A failed answer is returned as-is, or
        /// as { ok: false } when there is no JSON object. A successful answer is checked against
        /// the local fingerprint and expected script fields, and any mismatch throws WebException
        /// instead of returning.
        /// </summary>
        private async Task<Dictionary<string, object>> AttestedSessionRequest(Dictionary<string, string> fields = null)
        {
            using (var form = new MultipartFormDataContent())
            {
                // With no fields, a single empty probe field is sent. Null field values are sent
                // as empty strings.
                if (fields == null) form.Add(new StringContent(""), "_launcher_probe");
                else foreach (var kvp in fields) form.Add(new StringContent(kvp.Value ?? ""), kvp.Key);
                using (var request = new HttpRequestMessage(HttpMethod.Post, NativeRuntime.Origin + "launcher-session.php")) {
                    request.Content = form;
                    using (var response = await NativeRuntime.Client.SendAsync(request)) {
                        string text = await response.Content.ReadAsStringAsync(); var decoded = json.DeserializeObject(text) as Dictionary<string, object>;
                        // A non-success status, a body that is not a JSON object, or an `ok` that
                        // is not boolean true all return here. For example, a 500 response
                        // carrying {"ok":false} comes back as that dictionary.
                        if (!response.IsSuccessStatusCode || decoded == null || !(decoded["ok"] is bool) || !(bool)decoded["ok"]) return decoded ?? new Dictionary<string,object> { {"ok", false} };
                        var attestation = decoded["catalog"] as Dictionary<string, object>;
                        // The server must confirm that the executable matches and echo the same
                        // fingerprint that NativeRuntime computes from this assembly.
                        if (attestation == null || !NativeSecureGate.Bool(attestation, "executableMatch") || NativeSecureGate.Text(attestation, "fingerprint") != NativeRuntime.CatalogFingerprint) throw new WebException("Session proof unavailable");
                        var origin = NativeSecureGate.Text(decoded, "userscriptOrigin");
                        var package = NativeSecureGate.Text(decoded, "userscriptPackage");
                        var updater = NativeSecureGate.Text(decoded, "userscriptUpdateURL");
                        // The reported origin must equal Origin without its trailing slash, the
                        // package must be non-empty, and the update URL must match exactly.
                        if (origin != NativeRuntime.Origin.TrimEnd('/') || string.IsNullOrEmpty(package) || updater != NativeRuntime.Origin + "qr/mu_helper_j_jscript.user.js?launcher=1") throw new WebException("Session proof unavailable");
                        return decoded;
                    }
                }
            }
        }

        /// <summary>
        /// Fills loginPane with a title, account and password boxes (each at most 10 characters), a
        /// sign-in button and a notice. A LoginBinding holds these controls and the launcher; its
        /// handlers are attached to the button's Click and the password box's KeyDown.
        /// </summary>
        private void BuildStandaloneLogin()
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 38, 24, 20) };
            loginPane.Controls.Add(panel);
            panel.Controls.Add(new Label { Text = "MU BEYOND", ForeColor = Color.FromArgb(179, 234, 255), Font = new Font("Georgia", 25F, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 12) });
            panel.Controls.Add(new Label { Text = "SIGN IN TO YOUR REALM", ForeColor = Color.FromArgb(227, 243, 255), Font = new Font("Segoe UI", 12F, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 22) });
            var user = new TextBox { Width = 260, MaxLength = 10, Font = new Font("Segoe UI", 12F), BackColor = Color.FromArgb(10, 35, 53), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            var pass = new TextBox { Width = 260, MaxLength = 10, UseSystemPasswordChar = true, Font = new Font("Segoe UI", 12F), BackColor = Color.FromArgb(10, 35, 53), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            foreach (var pair in new[] { new KeyValuePair<string, Control>("GAME ACCOUNT", user), new KeyValuePair<string, Control>("PASSWORD", pass) })
            {
                panel.Controls.Add(new Label { Text = pair.Key, AutoSize = true, ForeColor = Color.LightBlue, Margin = new Padding(0, 10, 0, 5) });
                panel.Controls.Add(pair.Value);
            }
            var submit = new FrostButton { Text = "SIGN IN", Width = 260, Height = 42, Margin = new Padding(0, 20, 0, 12) };
            panel.Controls.Add(submit);
            var notice = new Label { AutoSize = true, MaximumSize = new Size(300, 0), ForeColor = Color.FromArgb(197, 220, 233), Text = "Your game account unlocks your launcher.\nPasswords are never saved." };
            panel.Controls.Add(notice);
            var binding = new LoginBinding { name = user, password = pass, submit = submit, notice = notice, launcher = this };
            submit.Click += binding.Submit;
            pass.KeyDown += binding.SubmitOnEnter;
        }

        /// <summary>
        /// Appends a bold title and a body label to standalonePane. A zero maximum height with
        /// AutoSize lets each label wrap at 460 px and grow downward.
        /// </summary>
        private void StandaloneText(string title, string text)
        {
            standalonePane.Controls.Add(new Label { Text = title, AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = Color.FromArgb(225, 246, 255), Font = new Font("Segoe UI", 12F, FontStyle.Bold), Margin = new Padding(0, 12, 0, 6) });
            standalonePane.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = Color.FromArgb(182, 212, 230), Font = new Font("Segoe UI", 10F), Margin = new Padding(0, 0, 0, 12) });
        }

        /// <summary>
        /// Posts the whole last response as JSON under the key `panel`, only when signed in, with a
        /// snapshot, and with the view's core ready.
        /// </summary>
        private void PublishPanel() { if (signedIn && panelSnapshot != null && view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { panel = panelSnapshot })); }

        private async Task AttestedLoadPanel(string section)
        {
            // The generation is captured before the await. If another load or LockAccount
            // increments it meanwhile, the late answer is dropped: loads 5 and 6 in quick order
            // make load 5 return at the check.
            int generation = ++panelGeneration;
            WebNotice("Refreshing MU Beyond account data...");
            var result = await AttestedSessionRequest(new Dictionary<string, string> { { "command", section } });
            if (generation != panelGeneration) return;
            if (result == null || !(bool)result["ok"]) { WebNotice("Could not refresh account data."); return; }
            // Only these two commands carry a CSRF token in their panel. Each token goes to its
            // own field for later use.
            if (section == "switch_realm" || section == "add_realm") { var sensitive = (Dictionary<string, object>)result["panel"]; if (section == "switch_realm") switchCsrf = (string)sensitive["csrf"]; else addCsrf = (string)sensitive["csrf"]; }
            panelSnapshot = result; PublishPanel(); SelectNavigation(section);
        }

        /// <summary>
        /// The realm address, HTTP client and executable fingerprint of the attested session
        /// requests.
        /// </summary>
        private static class NativeRuntime
        {
            /// <summary>
            /// Must be set before any session request and end with a slash, because paths are
            /// concatenated onto it.
            /// </summary>
            internal static string Origin;
            /// <summary>
            /// A single HttpClient instance is shared by every session request.
            /// </summary>
            internal static readonly HttpClient Client = new HttpClient();
            /// <summary>
            /// Recomputed on each read by passing the launcher assembly's file location to Hash.
            /// </summary>
            internal static string CatalogFingerprint { get { return Hash(typeof(Launcher).Assembly.Location); } }
        }

        private static class NativeSecureGate
        {
            /// <summary>
            /// True only when the key exists and its value is a boolean true. Missing keys and
            /// other types give false.
            /// </summary>
            internal static bool Bool(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) && value is bool && (bool)value; }
            /// <summary>
            /// Returns null for a missing key or a non-string value.
            /// </summary>
            internal static string Text(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) ? value as string : null; }
        }
    }
}
