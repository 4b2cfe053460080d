/*
 * Serves the launcher's embedded web UI from disk, edits the game's preference files and DPI
 * compatibility flag through an options screen, and applies signed patch updates. Initialize
 * attaches the WebView2 request filter, navigation guard and message handler before it navigates,
 * and HandleLocalResource then answers virtual-host requests from the ui folder. An update runs
 * Fetch, then DecodeFeed, which checks the signature and passes every path through Target, then
 * SyncStaged, which stages each file, writes a journal and hands the changed paths to
 * StateStore.Commit. Observe caches size, write time and SHA-256 in verified so later checks can
 * skip rehashing. Settings and preference writes go through AtomicText, and Report shows status in
 * the native controls and on the page.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace MivaBex {
public partial class Launcher : Form {
    private void HandleLocalResource(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
        Uri uri;
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri)
            || uri.Host != "launcher.mivabex.local" || uri.Scheme != "https"
            || e.Request.Method != "GET") return;
        // These two paths are delegated before the file checks below, so the ui folder, the
        // extension list and the size limit do not apply to them.
        if (uri.AbsolutePath == "/api/appearance.php" || uri.AbsolutePath.StartsWith("/templates/mivabex/roster-models/", StringComparison.Ordinal)) { RosterModel_WebResourceRequested(sender, e); return; }
        try {
            // Percent-escapes are decoded before validation, so an encoded "%2e%2e" is checked as
            // ".." and rejected.
            string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            // Throwing IOException here only serves to reach the 404 in the catch. The whitelist
            // excludes backslash, colon and spaces. The segment test rejects "css/../x.css" before
            // any path is built.
            if (!Regex.IsMatch(relative, @"^[A-Za-z0-9_./-]+$") || relative.Split('/').Any(part => part == ".." || part == "."))
                throw new IOException();
            // The trailing separator makes the prefix check reject sibling folders whose names
            // merely begin with "ui", such as "ui-old".
            string root = Path.GetFullPath(Path.Combine(baseDir, "ui")) + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath(Path.Combine(root, relative));
            // Containment is checked again on the resolved full path, because the regex alone does
            // not prove the result stays under root.
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException();
            // Any reparse point on the path makes NoLinks throw, and that also ends in the 404.
            NoLinks(file);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // The extension allowlist doubles as the Content-Type table. For example, "app.js" is
            // served as "text/javascript; charset=utf-8", while ".svg" or ".json" is not listed
            // and gets a 404.
            var types = new Dictionary<string,string> { {".html", "text/html; charset=utf-8"}, {".js", "text/javascript; charset=utf-8"}, {".css", "text/css; charset=utf-8"}, {".png", "image/png"}, {".jpg", "image/jpeg"}, {".webp", "image/webp"} };
            // The whole file is read into memory for the response, so anything over 16 * 1024 *
            // 1024 = 16,777,216 bytes is refused.
            if (!types.ContainsKey(ext) || !File.Exists(file) || new FileInfo(file).Length > 16 * 1024 * 1024) throw new IOException();
            // no-store stops the page from caching local files, and nosniff makes the browser keep
            // the declared type.
            e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(file)), 200, "OK", "Content-Type: " + types[ext] + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
        } catch {
            e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "Content-Type: text/plain\r\nCache-Control: no-store");
        }
    }

    /// <summary>
    /// Uses the same mapping as HandleLocalResource but serves models and images. It accepts a
    /// wider character set (@ % &amp; + = , ( ) ~), adds .glb, .gltf and .jfif, and serves no html,
    /// js or css. It checks no host, scheme or method itself, and Initialize does not subscribe it.
    /// </summary>
    private async void HandleHeroResource(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
        try {
            // new Uri throws on malformed input, and the catch turns that into a 404.
            string relative = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath).TrimStart('/');
            if (!Regex.IsMatch(relative, @"^[A-Za-z0-9_./@%&+=,()~-]+$") || relative.Split('/').Any(part => part == ".." || part == ".")) throw new IOException();
            string root = Path.GetFullPath(Path.Combine(baseDir, "ui")) + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath(Path.Combine(root, relative));
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException();
            NoLinks(file);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            var types = new Dictionary<string,string> { {".glb", "model/gltf-binary"}, {".gltf", "model/gltf+json"}, {".png", "image/png"}, {".jpg", "image/jpeg"}, {".webp", "image/webp"}, {".jfif", "image/jpeg"} };
            if (!types.ContainsKey(ext) || !File.Exists(file) || new FileInfo(file).Length > 16 * 1024 * 1024) throw new IOException();
            e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(file)), 200, "OK", "Content-Type: " + types[ext] + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
        } catch {
            e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "Content-Type: text/plain\r\nCache-Control: no-store");
        }
    }

    /// <summary>
    /// Splits each line at the first separator, so with ':' the line "ID: abc:1" gives key "ID" and
    /// value "abc:1". Lines with no separator, or with it in the first column, are skipped. Later
    /// duplicates overwrite earlier ones, and keys compare case-insensitively. A missing file
    /// yields an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> ReadPreferences(string path, char separator) {
        var result = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path)) foreach (string line in File.ReadAllLines(path)) { int i = line.IndexOf(separator); if (i > 0) result[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim(); }
        return result;
    }

    private static string PatchPreferences(string original, Dictionary<string, string> changes, char separator) {
        // Preserve comments and unrelated values while replacing existing keys.
        // New values are appended; later duplicates of a changed key are dropped.
        var remaining = new Dictionary<string,string>(changes, StringComparer.OrdinalIgnoreCase);
        // Example with '=' and changes {Effect=2}: the line "Effect = 4" becomes "Effect=2". The
        // file's casing of the key is kept, but the spacing is lost. If no Effect line exists,
        // "Effect=2" is appended after the last non-blank line.
        var lines = new List<string>();
        foreach (string line in original.Replace("\r\n", "\n").Split('\n')) {
            int i = line.IndexOf(separator);
            // Lines with no separator get the key "", which matches no real change key, so
            // comments and blank lines are kept verbatim.
            string key = i > 0 ? line.Substring(0, i).Trim() : "";
            string nextValue;
            if (remaining.TryGetValue(key, out nextValue)) { lines.Add(key + separator + nextValue); remaining.Remove(key); }
            else if (!changes.Keys.Contains(key, StringComparer.OrdinalIgnoreCase)) lines.Add(line);
        }
        while (lines.Count > 0 && lines[lines.Count - 1] == "") lines.RemoveAt(lines.Count - 1);
        // Keys that never matched an existing line are added in the order of the changes
        // dictionary.
        foreach (var item in remaining) lines.Add(item.Key + separator + item.Value);
        // Output always uses CRLF and ends with exactly one line break, whatever endings the input
        // had.
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>
    /// Makes the per-user compatibility-layer value for the client's main.exe include HIGHDPIAWARE.
    /// If the flag is already present, nothing is written, not even a backup. Otherwise the prior
    /// value, or the fact that there was none, goes to dpi-compatibility.json in backup before the
    /// registry changes, so it can be restored.
    /// </summary>
    private void SaveGameDpi(string backup) {
        string executable = Path.Combine(state.Client, "main.exe"); NoLinks(executable);
        if (!File.Exists(executable)) throw new IOException("Game executable missing.");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers")) {
            string original = key.GetValue(executable) as string;
            string[] flags = (original ?? "").Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            if (flags.Contains("HIGHDPIAWARE", StringComparer.OrdinalIgnoreCase)) return;
            File.WriteAllText(Path.Combine(backup, "dpi-compatibility.json"), json.Serialize(new { key = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", path = executable, existed = original != null, value = original }), new UTF8Encoding(false));
            // Removes "~" and the competing DPI modes, then puts "~" first and HIGHDPIAWARE last.
            // Other flags keep their order. For example, "DPIUNAWARE RUNASADMIN" becomes "~
            // RUNASADMIN HIGHDPIAWARE".
            var next = flags.Where(f => f != "~" && !f.Equals("DPIUNAWARE", StringComparison.OrdinalIgnoreCase) &&
                !f.Equals("GDIDPISCALING", StringComparison.OrdinalIgnoreCase) && !f.Equals("HIGHDPIAWARE", StringComparison.OrdinalIgnoreCase)).ToList();
            next.Insert(0, "~"); next.Add("HIGHDPIAWARE");
            key.SetValue(executable, string.Join(" ", next), RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Rebuilds the options pane from scratch on each call and hides the other panes. It reads
    /// LauncherOption.if (':' separated) and option.ini ('=' separated). The save handler writes
    /// both files back through PatchPreferences and AtomicText. When not signed in, LockAccount
    /// runs instead.
    /// </summary>
    private void ShowOptions() {
        if (!signedIn) { LockAccount(); return; }
        loginPane.Visible = false;
        standalonePane.Visible = false;
        // Clearing the old controls keeps repeated visits from stacking duplicate layouts.
        optionsPane.Controls.Clear();
        optionsPane.Visible = true;
        accountPane.Visible = false;
        view.Visible = false;
        optionsPane.BringToFront(); SelectNavigation("options");
        FlowLayoutPanel layout = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22), BackColor = optionsPane.BackColor };
        optionsPane.Controls.Add(layout);
        // Sizes of 9 and below are helper text with a 3 px bottom margin; larger sizes are
        // headings with 13 px.
        Action<string,int> label = (text, size) => layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = Color.FromArgb(125, 154, 181), Font = new Font("Segoe UI", size, FontStyle.Bold), Margin = new Padding(0, 0, 0, size <= 9 ? 3 : 13) });
        label("OPTIONS", 22);
        label("Your game. Your preferences.", 10);
        // Stops after the heading when there is no usable client folder, so no file paths are
        // built from an empty Client.
        if (string.IsNullOrEmpty(state.Client) || !Directory.Exists(state.Client)) { label("Select your client folder below first.", 11); return; }
        string optPath = Path.Combine(state.Client, "LauncherOption.if"); string graphicsPath = Path.Combine(state.Client, "option.ini"); NoLinks(optPath); NoLinks(graphicsPath);
        var current = ReadPreferences(optPath, ':');
        var graphics = ReadPreferences(graphicsPath, '=');
        var combo = new Func<ComboBox>(() => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 290, ForeColor = Color.FromArgb(216, 241, 255), BackColor = Color.FromArgb(12, 39, 57), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f), Margin = new Padding(0, 0, 0, 12) });
        label("RESOLUTION", 10); label("Game area in physical pixels. Window borders add extra space; Windows scaling does not change the selected game resolution.", 9);
        var resolution = combo();
        resolution.Items.AddRange(new object[] {"800 × 600", "832 × 624", "1024 × 768", "1152 × 864", "1280 × 720", "1280 × 800", "1440 × 900", "1600 × 900", "1680 × 1050", "1760 × 990", "1920 × 1080"});
        int currentResolution;
        // DevModeIndex is 1-based in the file and clamped to the 11 items. For example, 3 selects
        // "1024 × 768", 0 selects the first item and 99 the last. A missing or unparsable value
        // defaults to index 2. Save writes SelectedIndex + 1, so the list order is the file's
        // numbering.
        resolution.SelectedIndex = current.ContainsKey("DevModeIndex") && int.TryParse(current["DevModeIndex"], out currentResolution) ? Math.Max(0, Math.Min(10, currentResolution - 1)) : 2;
        layout.Controls.Add(resolution);
        // The game is treated as windowed unless WindowMode is exactly "0".
        var windowed = new CheckBox { Text = "Windowed game", Checked = !current.ContainsKey("WindowMode") || current["WindowMode"] != "0", AutoSize = true, ForeColor = Color.FromArgb(216, 241, 255), Margin = new Padding(0, 0, 0, 15) };
        layout.Controls.Add(windowed);
        label("GRAPHICS EFFECTS", 10);
        var effect = combo();
        effect.Items.AddRange(new object[] {"0 · Minimum effects", "1 · Reduced effects", "2 · Balanced effects", "3 · High effects", "4 · Full effects"});
        int currentEffect;
        // Effect is stored 0-based and clamped to 0..4. A missing or unparsable value defaults to
        // 4.
        effect.SelectedIndex = graphics.ContainsKey("Effect") && int.TryParse(graphics["Effect"], out currentEffect) ? Math.Max(0, Math.Min(4, currentEffect)) : 4;
        layout.Controls.Add(effect);
        label("GAME LANGUAGE", 10);
        var language = combo();
        var languageIds = new List<int>();
        // The ID attribute in LangManager.xml indexes this array, so its order must match those
        // ids. Ids outside 0..10 are skipped.
        var languageNames = new[] { "English", "Spanish", "Portuguese", "Korean", "Chinese", "Vietnamese", "Russian", "Japanese", "Thai", "Hindi", "Taiwanese" };
        try {
            // With XmlResolver set to null, external resources referenced by the client's XML are
            // not resolved during Load.
            var xml = new System.Xml.XmlDocument { XmlResolver = null }; xml.Load(Path.Combine(state.Client, "Data", "Custom", "LangManager.xml"));
            foreach (System.Xml.XmlElement lang in xml.SelectNodes("/LanguageManager/Lang")) {
                int id;
                if (lang.GetAttribute("Enable") == "1" && int.TryParse(lang.GetAttribute("ID"), out id) && id >= 0 && id < languageNames.Length) {
                    language.Items.Add(languageNames[id]); languageIds.Add(id);
                }
            }
        } catch { language.Items.Clear(); languageIds.Clear(); }
        // A load error clears both lists together so names and ids stay paired. With no languages
        // the box is disabled and Language is left out of the save. A stored id that is not
        // enabled gives IndexOf -1, which is raised to the first entry.
        if (languageIds.Count == 0) { label("No enabled language pack was found. Language will be preserved.", 9); language.Enabled = false; }
        else { int currentLanguage; int selectedLanguage = current.ContainsKey("Language") && int.TryParse(current["Language"], out currentLanguage) ? languageIds.IndexOf(currentLanguage) : 0; language.SelectedIndex = Math.Max(0, selectedLanguage); }
        layout.Controls.Add(language);
        label("SAVED GAME LOGIN", 10);
        // Typing is capped at 10 characters. The text is prefilled from the saved ID.
        var login = new TextBox { Width = 290, MaxLength = 10, Text = current.ContainsKey("ID") ? current["ID"] : "", BackColor = Color.FromArgb(12, 39, 57), ForeColor = Color.FromArgb(216, 241, 255), Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 12) };
        layout.Controls.Add(login);
        label("Only your login is saved for the game sign-in screen. No password is stored.", 9);
        var status = new Label { AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = Color.FromArgb(155, 225, 246), Margin = new Padding(0, 10, 0, 12) };
        // ButtonFor gets an empty action, and the real handler is attached through Click so it can
        // reach the controls created above.
        var save = ButtonFor("SAVE OPTIONS", 180, () => { }); save.Height = 40; save.Click += (sender, args) => {
            try {
                // Do not mutate files used by the currently running game process.
                if (GameRunning()) throw new Exception("Close the game before saving options.");
                // The login is lowercased before the check. The first character must be a letter
                // or digit, followed by 2–31 letters, digits, '_', '.' or '-'. For example,
                // "Player_1" is saved as "player_1".
                string loginId = login.Text.Trim().ToLowerInvariant();
                if (!Regex.IsMatch(loginId, "^[a-z0-9][a-z0-9_.-]{2,31}$")) throw new Exception("Login must be 3-32 characters and may not contain spaces.");
                // Falls back to language id 0 when nothing is selected.
                int languageId = language.SelectedIndex >= 0 && language.SelectedIndex < languageIds.Count ? languageIds[language.SelectedIndex] : 0;
                // The folder name has one-second resolution, so two saves in the same second share
                // a folder and overwrite its copies.
                var backup = Path.Combine(local, "backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
                Directory.CreateDirectory(backup);
                // Both copies are made before any write. File.ReadAllText throws if either file is
                // missing, which stops the save before anything changes.
                File.WriteAllText(Path.Combine(backup, "LauncherOption.if"), File.ReadAllText(optPath), new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(backup, "option.ini"), File.ReadAllText(graphicsPath), new UTF8Encoding(false));
                var changes = new Dictionary<string,string> {{"DevModeIndex", (resolution.SelectedIndex + 1).ToString()}, {"WindowMode", windowed.Checked ? "1" : "0"}, {"ID", loginId}};
                if (languageIds.Count > 0) changes["Language"] = languageId.ToString();
                // The file is read again rather than reusing the parsed dictionaries, so comments
                // and unrelated keys survive.
                AtomicText(optPath, PatchPreferences(File.ReadAllText(optPath), changes, ':'));
                AtomicText(graphicsPath, PatchPreferences(File.ReadAllText(graphicsPath), new Dictionary<string, string> {{"Effect", effect.SelectedIndex.ToString()}}, '='));
                // The DPI flag is set after both files are written. If it throws, the preference
                // changes stay and the status shows the error.
                SaveGameDpi(backup);
                status.Text = "Saved login for " + loginId + ". Original files were backed up first.";
                Trace("Saved option: " + resolution.Text + ", " + effect.Text + " to " + state.Client);
                Report("Game option saved", "Saved login, display and graphics. A safety copy was created.", 100, false);
            } catch (Exception ex) { status.Text = ex.Message; Error(new Exception("Could not save options: " + ex.Message)); }
        };
        layout.Controls.Add(save); layout.Controls.Add(status);
        ForeColor = Color.FromArgb(216, 241, 255);
    }

    private string Config { get { return Path.Combine(local, "settings.json"); } }
    /// <summary>
    /// SyncStaged writes this journal before staging, and StateStore.Commit deletes it only after
    /// the record callback. A leftover file therefore means a commit did not finish.
    /// </summary>
    private string ActiveJournal { get { return Path.Combine(local, "transaction.json"); } }
    /// <summary>
    /// Developer mode is detected by .mu-sync\config.json in the client. Target refuses patch paths
    /// under .mu-sync, so updates never write there.
    /// </summary>
    private bool Developer {
        get { return !string.IsNullOrEmpty(state.Client) && File.Exists(Path.Combine(state.Client, ".mu-sync", "config.json")); }
    }

    private void SaveState() { AtomicText(Config, json.Serialize(state)); }

    /// <summary>
    /// Writes to path.tmp and flushes it to disk with Flush(true), then swaps it in. File.Replace
    /// keeps the old file as path.previous; File.Move is used when no target exists yet. A failure
    /// mid-write leaves the old file intact, and FileMode.Create truncates any stale .tmp on the
    /// next call. The text is UTF-8 without a BOM.
    /// </summary>
    private static void AtomicText(string path, string content) {
        string next = path + ".tmp";
        using (var stream = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None)) {
            var bytes = new UTF8Encoding(false).GetBytes(content); stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(next, path, path + ".previous"); else File.Move(next, path);
    }

    private void PostPanel(string message) { view.CoreWebView2.PostWebMessageAsJson(message); }

    private string ToJson(object value) { return json.Serialize(value); }

    /// <summary>
    /// Removes stage folders left behind by SyncStaged.
    /// </summary>
    private void Cleanup() { foreach (string stage in Directory.GetDirectories(local, "stage-*")) Directory.Delete(stage, true); }

    /// <summary>
    /// The handlers and the request filter are registered before navigating, since virtual-host
    /// requests are answered only once HandleLocalResource is attached. Signed-out users get an
    /// inline page. Signed-in users get stage cleanup and then account.html.
    /// </summary>
    private async Task Initialize() {
        Directory.CreateDirectory(local);
        Directory.CreateDirectory(Path.Combine(baseDir, "backups"));
        AtomicText(Path.Combine(baseDir, "client.txt"), state.Client ?? "");
        await view.EnsureCoreWebView2Async();
        view.CoreWebView2.AddWebResourceRequestedFilter("https://launcher.mivabex.local/*", CoreWebView2WebResourceContext.All);
        // Cancels navigation to any other host; file URIs are allowed through.
        view.CoreWebView2.NavigationStarting += (s, e) => { var u = new Uri(e.Uri); if (!u.IsFile && !u.Host.Equals("launcher.mivabex.local")) e.Cancel = true; };
        view.CoreWebView2.WebResourceRequested += HandleLocalResource;
        // Exceptions from Command become an Error report instead of escaping the async void
        // lambda.
        view.WebMessageReceived += async (s, m) => { try { await Command(m.TryGetWebMessageAsString()); } catch (Exception ex) { Error(ex); } };
        bool repaired = false;
        if (!signedIn) view.CoreWebView2.NavigateToString("<!doctype html><html><body style='background:#071722;color:#d8f1ff;font:18px Segoe UI'><p>Sign in to open Dashboard.</p></body></html>"); else {
            Cleanup();
            view.CoreWebView2.NavigationCompleted += async (s, m) => {
            // Allows one reload per launch after a failed navigation. The cap of five applies
            // across launches because SaveState persists RepairCount, so after five failed
            // launches the error is posted and no reload happens.
            if (!m.IsSuccess && !repaired && state.RepairCount < 5) {
                repaired = true;
                state.RepairCount++;
                SaveState();
                AtomicText(Path.Combine(baseDir, "client.txt"), state.Client ?? "");
                await Task.Delay(350);
                view.CoreWebView2.Reload();
                return;
            }
            if (m.IsSuccess) ready = true;
            // Connection failures get a wait-and-reopen message. The try ignores failures when
            // posting to a page that may not be listening.
            try { Trace(m.IsSuccess ? "Ready" : "Web error " + m.WebErrorStatus); PostPanel(m.IsSuccess ? ToJson(new { done = true, port = state.Port }) : ToJson(new { error = (m.WebErrorStatus == CoreWebView2WebErrorStatus.CannotConnect || m.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted || m.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionReset) ? "The website is still closing. Reopen in a few seconds." : "Web page error: " + m.WebErrorStatus })); } catch { }
        };
        view.CoreWebView2.Navigate("https://launcher.mivabex.local/account.html");
        }
    }

    /// <summary>
    /// When called off the UI thread, it re-enters through BeginInvoke. It updates the native
    /// controls and posts the same status to the page as JSON. Closed or disposed forms are
    /// skipped, and a BeginInvoke failure during shutdown is ignored. progress is assigned to a
    /// ProgressBar value, which throws if it falls outside the bar's range.
    /// </summary>
    private void Report(string title, string detail, int progress, bool canPlay) {
        if (closed || IsDisposed || Disposing) return;
        if (InvokeRequired) { try { BeginInvoke(new Action(() => Report(title, detail, progress, canPlay))); } catch (InvalidOperationException) { } return; }
        // Checked again on the UI thread because the form may have closed between posting and
        // running.
        if (closed || view.CoreWebView2 == null) return;
        nativeTitle.Text = title;
        nativeDetail.Text = detail;
        nativeProgress.Value = progress;
        canPlayReported = canPlay;
        RefreshNativeControls();
        view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { title, detail, progress, canPlay, busy, revision = state.Revision, client = state.Client ?? "No client selected", developer = Developer }));
    }

    /// <summary>
    /// Logging is best-effort: I/O errors are ignored so a log write never breaks the caller.
    /// </summary>
    private void Trace(string message) {
        try { File.AppendAllText(Path.Combine(local, "launcher.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine); } catch { }
    }

    /// <summary>
    /// Logs only when the mode or revision differs from the last logged pair, so repeated ready
    /// states do not flood the log.
    /// </summary>
    private void ReadyTrace(string mode, long revision) {
        string value = mode + " revision=" + revision;
        if (loggedReady != value) { Trace(value); loggedReady = value; }
    }

    /// <summary>
    /// Logs the whole exception, including its stack trace. This write is not wrapped in a try, so
    /// a log failure propagates. The status then shows "Update paused" at progress 0.
    /// </summary>
    private void Error(Exception ex) {
        ready = false;
        File.AppendAllText(Path.Combine(local, "launcher.log"), DateTime.UtcNow.ToString("o") + " " + ex + Environment.NewLine);
        Report("Update paused", ex.Message, 0, false);
    }

    /// <summary>
    /// found is OR-ed in rather than returned early, so every Process object is still disposed.
    /// Processes that exit or cannot be queried are skipped.
    /// </summary>
    private static bool GameRunning() {
        // Identify known client/launcher process names.
        bool found = false;
        foreach (Process process in Process.GetProcesses()) {
            using (process) try {
                string name = process.ProcessName;
                found = found || name.Equals("main", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("muplayer", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("StartGame", StringComparison.OrdinalIgnoreCase) ||
                    name.IndexOf("Start Game", StringComparison.OrdinalIgnoreCase) >= 0;
            } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        }
        return found;
    }

    /// <summary>
    /// Walks from the full path up to the root, and throws if any existing component is a reparse
    /// point such as a symbolic link or junction. Components that do not exist are skipped, so a
    /// file not yet created passes when its existing parents are plain folders.
    /// </summary>
    private static void NoLinks(string full) {
        for (string current = Path.GetFullPath(full); current != null; current = Path.GetDirectoryName(current)) {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Exception("Linked game folders are not supported.");
        }
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form Hash returns.
    /// </summary>
    private static bool ValidHash(string value) { return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$"); }

    /// <summary>
    /// Validates a manifest path and maps it under the client. It requires forward slashes and no
    /// reserved characters. Segments may not be empty, dot or dot-dot, end in a dot or space,
    /// contain control characters, or be device names even with an extension. Paths must sit under
    /// Data/ or be a listed top-level file. Examples: "Data//x" fails on the empty segment,
    /// "Data/aux.txt" fails as a device name, and "readme.txt" fails as outside game files.
    /// </summary>
    private string Target(string relative) {
        if (string.IsNullOrWhiteSpace(relative) || relative.StartsWith("/") || relative.Contains("\\") || relative.IndexOfAny(new[]{':','<','>','"','|','?','*'}) >= 0) throw new Exception("Invalid patch path.");
        foreach (string part in relative.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.Any(char.IsControl) || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(\.|$)", RegexOptions.IgnoreCase)) throw new Exception("Invalid patch path.");
        if (!relative.StartsWith("Data/", StringComparison.OrdinalIgnoreCase) && !new[]{"Main.dll", "main.exe", "main.devs", "StartGame.exe", "1 - Start Game.exe", "Popup.exe", "awesomium.dll", "awesomium_process.exe", "icudt.dll", "discord_game_sdk.dll", "muplayer.exe", "DSETUP.dll", "ucrtbased.dll", "vcruntime140d.dll"}.Contains(relative, StringComparer.OrdinalIgnoreCase)) throw new Exception("Patch outside game files.");
        // Matches whole segments only, so "Data/Backup/a" is rejected and "Data/Backups2/a" is
        // allowed.
        if (Regex.IsMatch(relative, @"(^|/)(Backups?|MuSharedLauncher|\.mu-sync|\.ssh)(/|$)", RegexOptions.IgnoreCase)) throw new Exception("Private patch path.");
        // Trimming and re-adding the separator leaves exactly one trailing separator for the
        // prefix check.
        string root = Path.GetFullPath(state.Client).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Patch path escapes client.");
        NoLinks(full);
        // A regular manifest file must never occupy the path of an untracked
        // directory. Refusing this prevents a client-side local folder from
        // being hidden behind the signed file of the same name.
        if (Directory.Exists(full)) throw new Exception("A folder occupies a required game file: " + relative);
        return full;
    }

    /// <summary>
    /// Streams the file through SHA-256, so large files are never fully loaded. The result is
    /// lowercase hex without dashes, matching manifest hashes.
    /// </summary>
    private static string Hash(string path) {
        using (FileStream input = File.OpenRead(path))
        using (SHA256 algorithm = SHA256.Create()) return BitConverter.ToString(algorithm.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Returns null for a missing file. Without force, a cached stamp is reused when size and write
    /// ticks still match, which avoids rehashing. Otherwise it hashes and reads the metadata again,
    /// throwing rather than caching a hash that may not match the file.
    /// </summary>
    private FileStamp Observe(string path, bool force) {
        if (!File.Exists(path)) return null;
        FileInfo before = new FileInfo(path); long size = before.Length, modified = before.LastWriteTimeUtc.Ticks;
        FileStamp cached; if (!force && verified.TryGetValue(path, out cached) && cached.Size == size && cached.Modified == modified) return cached;
        string hash = Hash(path); before.Refresh();
        if (!before.Exists || before.Length != size || before.LastWriteTimeUtc.Ticks != modified) throw new Exception("A local file changed while it was being checked: " + path);
        var stamp = new FileStamp { Size = size, Modified = modified, Hash = hash };
        verified[path] = stamp;
        return stamp;
    }

    /// <summary>
    /// Appends path to Origin directly, so an Origin ending in '/' gives Origin +
    /// "patch/latest.json". A non-success status throws. The size is capped twice: once on the
    /// declared Content-Length, and again on the bytes actually read, since the header may be
    /// absent or wrong.
    /// </summary>
    private async Task<byte[]> Fetch(string path, long max) {
        using (var client = new HttpClient())
        using (var response = await client.GetAsync(state.Origin + path.TrimStart('/'), HttpCompletionOption.ResponseHeadersRead)) {
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > max) throw new Exception("Download is too large.");
            using (var input = await response.Content.ReadAsStreamAsync())
            using (var output = new MemoryStream()) {
                var buffer = new byte[81920]; int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                    // Checked before writing, so the buffer never exceeds max. For example, with
                    // max 100, 90 bytes buffered and a 20-byte read, it throws.
                    if (output.Length + read > max) throw new Exception("Download is too large.");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }
    }


    /// <summary>
    /// Decodes the base64 payload and verifies its RSA SHA-256 signature before the payload is
    /// parsed. The manifest must have Format and Policy of 1, between 100 and 100,000 entries, and
    /// a revision not below the current one (equal is allowed). Each entry passes Target and needs
    /// a unique path, a valid hash and a size from 0 to 2 GiB, and one hash must always carry one
    /// size.
    /// </summary>
    private Feed DecodeFeed(byte[] data) {
        Envelope envelope = json.Deserialize<Envelope>(Encoding.UTF8.GetString(data));
        if (envelope == null || string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature)) throw new Exception("Invalid update envelope.");
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        using (RSACryptoServiceProvider verifier = new RSACryptoServiceProvider()) {
            // Verification uses the pinned public key, unless the settings name the key of the realm
            // that Origin points at.
            verifier.PersistKeyInCsp = false;
            verifier.FromXmlString(state.UpdateKey ?? PublicKey.Value);
            if (!verifier.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.Signature))) throw new Exception("Update signature is invalid.");
        }
        Feed feed = json.Deserialize<Feed>(Encoding.UTF8.GetString(payload));
        if (feed == null || feed.Format != 1 || feed.Policy != 1 || feed.Files == null || feed.Files.Length < 100 || feed.Files.Length > 100000 || feed.Revision < state.Revision) throw new Exception("Invalid or older update manifest.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hashSizes = new Dictionary<string,long>(StringComparer.Ordinal);
        foreach (var entry in feed.Files) {
            if (entry == null) throw new Exception("Invalid file metadata.");
            Target(entry.Path);
            // 2147483648 is 2 GiB. Path uniqueness is case-insensitive, matching the file system.
            if (!paths.Add(entry.Path) || !ValidHash(entry.Hash) || entry.Size < 0 || entry.Size > 2147483648L) throw new Exception("Invalid file metadata.");
            long knownSize;
            if (hashSizes.TryGetValue(entry.Hash, out knownSize) && knownSize != entry.Size) throw new Exception("Conflicting signed object sizes.");
            hashSizes[entry.Hash] = entry.Size;
        }
        // A signed path cannot convert a file into a folder.
        foreach (string path in paths) {
            // Checks each parent prefix. For "Data/A/b.bmp" it tests "Data/A" and then "Data",
            // throwing if either is itself a listed file. index > 0 stops before the empty prefix.
            int index = path.LastIndexOf('/');
            while (index > 0) {
                if (paths.Contains(path.Substring(0, index))) throw new Exception("A patch file conflicts with a patch folder.");
                index = path.LastIndexOf('/', index - 1);
            }
        }
        return feed;
    }

    /// <summary>
    /// Fetches and verifies the manifest, then refuses to run while the game is open. It recreates
    /// stage-&lt;revision&gt;, lists the changed paths, writes the journal, and fills the stage
    /// with every entry. The client folder is untouched until Commit copies the changed paths and
    /// records the manifest.
    /// </summary>
    private async Task SyncStaged(bool force) {
        Report("Checking for updates", "Downloading latest patch list…", 10, false);
        Feed feed = DecodeFeed(await Fetch(UpdateUrl, Updater.MaximumManifestSize));
        // Uses the same names as GameRunning. The throw escapes because only
        // InvalidOperationException and Win32Exception are caught.
        foreach (Process process in Process.GetProcesses()) using (process) { try { string n = process.ProcessName; if (n.Equals("main", StringComparison.OrdinalIgnoreCase) || n.Equals("muplayer", StringComparison.OrdinalIgnoreCase) || n.Equals("StartGame", StringComparison.OrdinalIgnoreCase) || n.IndexOf("Start Game", StringComparison.OrdinalIgnoreCase) >= 0) throw new Exception("Close the game before updating."); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }
        // Deleting an existing stage for this revision keeps partial files from an earlier run
        // from being reused.
        string stage = Path.Combine(local, "stage-" + feed.Revision); if (Directory.Exists(stage)) Directory.Delete(stage, true); Directory.CreateDirectory(stage);
        string backup = Path.Combine(baseDir, "backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
        // A path counts as changed when it is missing on disk, absent from the verified cache, or
        // cached with a different size or hash. Only the cache is consulted, so a file not yet
        // observed this session counts as changed. state-binding entries are never listed, so
        // Commit never copies them.
        string changedPaths = string.Join("\n", feed.Files
            .Where(a => a.Role != "state-binding")
            .Where(a => { FileStamp stamp; return !File.Exists(Target(a.Path)) || !verified.TryGetValue(Target(a.Path), out stamp) || stamp.Size != a.Size || stamp.Hash != a.Hash; })
            .Select(a => a.Path).ToArray());
        string managed = string.Join("\n", feed.Files.Where(a => Path.IsPathRooted(a.Path)).Select(a => a.Path).ToArray());
        // The journal is written before staging starts and records the stage, client, backup and
        // path lists.
        AtomicText(ActiveJournal, json.Serialize(new { stage, client = state.Client, backup, changes = changedPaths.Split(new[]{'\n'}, StringSplitOptions.RemoveEmptyEntries), managed = managed.Split(new[]{'\n'}, StringSplitOptions.RemoveEmptyEntries) }));
        foreach (var entry in feed.Files) {
            // Progress runs from 10 toward 45 across the entries.
            Report("Checking for updates", "Preparing " + Math.Min(feed.Files.Length, Array.IndexOf(feed.Files, entry)+1) + " of " + feed.Files.Length, 10 + (Array.IndexOf(feed.Files, entry)*35)/Math.Max(1,feed.Files.Length), false);
            string destination = Path.Combine(stage, entry.Path.Replace('/', '\\')); Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // With force, every entry is downloaded again. The second Observe call hits the cache
            // filled by the first. Unchanged files are copied from the client, so the stage holds
            // a full set.
            string current = Target(entry.Path); bool unchanged = !force && File.Exists(current) && Observe(current, false).Size == entry.Size && Observe(current, false).Hash == entry.Hash;
            if (entry.Role != "state-binding") Trace((unchanged ? "up-to-date " : "update ") + entry.Path);
            if (!unchanged) await Download(entry, destination); else File.Copy(current, destination, true);
        }
        state.Managed = managed;
        Trace("MANIFEST_HANDLE_SWITCH " + feed.Revision);
        // changedPaths is passed both as the files to copy and as the journaled list. The callback
        // updates the revision and manifest and saves settings only after every copy succeeds.
        await StateStore.Commit(baseDir, feed.Revision, local, state.Client, changedPaths, managed, backup, changedPaths, feed.Files, manifest => { state.Revision = feed.Revision; state.Manifest = manifest; state.StandaloneUrl = "DOMAIN REQUIRED"; AtomicText(Path.Combine(baseDir, "client.txt"), state.Client); SaveState(); });
        Trace("MANIFEST_PROTOCOL_COMPLETE " + feed.Revision);
    }

    private const string UpdateUrl = "patch/latest.json";

}

/// <summary>
/// The manifest download limit is 16 MiB, the same figure as the resource handlers' file cap.
/// </summary>
static class Updater {
    internal const long MaximumManifestSize = 16 * 1024 * 1024;
}

/// <summary>
/// Moves the staged files of a revision into the client, each replaced file first copied under
/// backup, then hands the signed file list to record and closes the journal.
/// </summary>
static class StateStore {
    /// <summary>
    /// Runs synchronously and returns an already-completed task. Paths are joined with '/' to the
    /// client and backup folders. If any copy throws, record is not called and transaction.json
    /// remains. Earlier paths are already replaced by then, with their originals in backup.
    /// </summary>
    internal static Task Commit(string baseDir, long revision, string local, string client, string changed, string managed, string backup, string journaled, Entry[] files, Action<string> record) {
        string stage = Path.Combine(local, "stage-" + revision);
        foreach (string path in changed.Split(new[]{'\n'}, StringSplitOptions.RemoveEmptyEntries)) {
            string target = Path.Combine(client, path), saved = Path.Combine(backup, path);
            if (File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(saved)); File.Copy(target, saved, true); }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(Path.Combine(stage, path), target, true);
        }
        // MaxJsonLength is raised because the serializer's default limit could reject a large file
        // list.
        record(new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(files));
        File.Delete(Path.Combine(local, "transaction.json"));
        return Task.FromResult(0);
    }
}
}
