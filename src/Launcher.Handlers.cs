/*
 * Restores files left by an interrupted update, and handles the launcher's closing, sidebar and
 * embedded browser events. Recover checks the journal's root and backup folder and validates every
 * record before touching any file. It then undoes attempted changes from last to first and renames
 * the journal so it is not replayed. The WebView2 handlers let the account view load only realm
 * addresses: other top-level navigations are opened externally, held as a pending payment or
 * refused, while frames and resource requests elsewhere are blocked. ShowAccount sets up the
 * account WebView once under a gate before navigating, and AddGroup builds animated collapsible
 * sidebar groups whose buttons run commands.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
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
        /// Any inconsistency throws and leaves the journal in place, so only a fully processed
        /// journal is renamed at the end.
        /// </summary>
        void Recover()
        {
            // The game check is repeated for each change below, because the game could be started
            // while recovery runs.
            if (GameRunning()) throw new Exception("Close the game to finish restoring the interrupted update.");
            // 16 * 1024 * 1024 = 16,777,216 characters; a longer journal makes Deserialize throw.
            var s = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            var journal = s.Deserialize<Journal>(File.ReadAllText(ActiveJournal));
            if (journal == null || journal.Changes == null || journal.Changes.Count > 100000) throw new Exception("Invalid recovery journal.");
            // A journal written for a different client folder is never replayed against the
            // current one.
            if (!String.Equals(journal.Root, state.Client, StringComparison.OrdinalIgnoreCase)) throw new Exception("An unfinished update belongs to another client. Restore the previous client selection first.");
            // The trailing separator keeps the prefix test from accepting a sibling folder such as
            // "backups-old"; GetFullPath resolves ".." segments before comparing.
            var managed = Path.GetFullPath(Path.Combine(state.Client, ".mivabex-player", "backups")) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(journal.Folder).StartsWith(managed, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid recovery folder.");
            NoLinks(journal.Folder);
            // Paths are compared case-insensitively, so "A.dll" and "a.dll" count as a duplicate
            // record.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var change in journal.Changes)
            {
                // After must always be a valid hash, but Before is only required when the file
                // existed, since a new file has no original.
                if (change == null || !seen.Add(change.Path) || !ValidHash(change.After) || (change.Existed && !ValidHash(change.Before))) throw new Exception("Invalid recovery record.");
                // Every path goes through Target in this first pass, before the second pass
                // modifies any file.
                Target(change.Path);
            }
            foreach (var change in journal.Changes.AsEnumerable().Reverse())
            {
                var target = Target(change.Path);
                // Forward slashes become platform separators, so "data/x.bmd" maps to
                // Folder/original/data/x.bmd.
                var backup = Path.Combine(journal.Folder, "original", change.Path.Replace('/', Path.DirectorySeparatorChar));
                // Only records flagged Attempted are undone; the rest are left as they are.
                if (!change.Attempted) continue;
                if (GameRunning()) throw new Exception("Close the game to continue restoring the interrupted update.");
                NoLinks(backup);
                // current is null when the target is missing, which the comparisons below treat as
                // "no file".
                var current = File.Exists(target) ? Hash(target) : null;
                if (change.Existed)
                {
                    // The target already holds the original content, so nothing is copied and
                    // verified keeps its entry.
                    if (current == change.Before)
                    {
                        continue;
                    }
                    // Three guards run before overwriting: the backup exists, it matches Before,
                    // and the target is missing or still holds exactly the update's After content.
                    if (!File.Exists(backup)) throw new Exception("An original backup is missing. Recovery was preserved for manual restoration: " + backup);
                    if (Hash(backup) != change.Before) throw new Exception("Backup integrity check failed. Backup retained: " + backup);
                    if (current != null && current != change.After) throw new Exception("Local changes detected during recovery. Backup retained: " + backup);
                    // Restoring through a uniquely named temporary beside the target means the
                    // target changes in one step, and only after the copy is verified.
                    var temporary = target + ".mivabex-restore-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(backup, temporary);
                        if (Hash(temporary) != change.Before) throw new Exception("Recovery file integrity mismatch.");
                        // If the copy or its check fails, the finally block deletes the temporary;
                        // after a successful Replace or Move it no longer exists.
                        if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
                else if (current != null)
                {
                    // A file the update created is deleted only if it still matches After.
                    if (current != change.After) throw new Exception("Local changes detected during recovery. No files removed.");
                    File.Delete(target);
                }
                // Reached for each attempted record that was restored, deleted, or was a new file
                // already absent.
                verified.Remove(target);
            }
            // The UTC tick suffix gives each recovered journal a distinct name while ActiveJournal
            // itself stops existing.
            File.Move(ActiveJournal, ActiveJournal + ".recovered-" + DateTime.UtcNow.Ticks);
            Trace("Interrupted update restored; backup=" + journal.Folder);
        }

        async void Recovery(object s, EventArgs e)
        {
            await Initialize();
        }

        async void SyncClick(object s, EventArgs e)
        {
            // Clicks during a running operation are ignored.
            if (!busy) await Sync(false);
        }

        void LauncherClosing(object s, FormClosingEventArgs e)
        {
            // Closing is cancelled while busy so a file operation is not cut off partway.
            if (busy)
            {
                e.Cancel = true;
                Report("Finishing file operation", "Wait for the update to complete before closing.", 0, false);
                return;
            }
            // closed is checked by ShowAccount after its await; the pending requests of
            // sessionHttp are cancelled before it is disposed.
            closed = true;
            sessionGeneration++;
            timer.Stop();
            sessionHttp.CancelPendingRequests();
            sessionHttp.Dispose();
            http.Dispose();
        }

        void BrowserNavigation(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // Realm navigations proceed and clear any held payment.
            if (NavigationPolicy.IsRealmUri(e.Uri))
            {
                pendingPayment = null;
                paymentContinue.Visible = false;
                WebNotice("Loading your secure MU Beyond page…");
                return;
            }
            e.Cancel = true;
            if (NavigationPolicy.CanOpenExternal(e.Uri, e.IsUserInitiated))
                OpenApprovedExternal(e.Uri, true);
            else if (NavigationPolicy.IsPaymentUri(e.Uri))
            {
                // Payment addresses are not opened; the address is held in pendingPayment and the
                // continue button is shown.
                pendingPayment = e.Uri;
                paymentContinue.Visible = true;
                WebNotice("Payment is ready. Continue in your browser when you choose.");
            }
            else
                WebNotice("This destination is unavailable in the MU Beyond account center.");
        }

        static void FrameNavigation(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // Frames may load realm addresses only.
            if (NavigationPolicy.IsRealmUri(e.Uri)) return;
            e.Cancel = true;
        }

        void NewWindow(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled prevents any popup window; requests the user did not
            // start are dropped, realm ones load in the same view.
            e.Handled = true;
            if (!e.IsUserInitiated) return;
            if (NavigationPolicy.IsRealmUri(e.Uri)) accountView.Source = new Uri(e.Uri);
            else OpenApprovedExternal(e.Uri, true);
        }

        void Resource(object s, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var uri = e.Request.Uri;
            // The "*" filter added in ShowAccount routes every request here; non-realm requests
            // receive a plain-text 403 instead of their real response.
            if (!NavigationPolicy.IsRealmUri(uri))
                e.Response = browserEnvironment.CreateWebResourceResponse(null, 403, "Blocked destination", "Content-Type: text/plain");
        }

        void NavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            WebNotice(e.IsSuccess ? "SECURE MU BEYOND ACCOUNT CENTER" : "The page could not be loaded. Use REFRESH or choose another section.");
        }

        /// <summary>
        /// Swallows every new-window request without opening anything.
        /// </summary>
        static void AccountGesture(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; }

        static void LocalNavigation(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!NavigationPolicy.IsLocalUiUri(e.Uri)) e.Cancel = true;
        }

        static void BlockNavigation(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = true; }

        /// <summary>
        /// Injects capture-phase listeners that cancel the context menu, F12 and Ctrl/Cmd+U or S;
        /// failures are only traced by exception type name.
        /// </summary>
        async void Disable(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try { await accountView.CoreWebView2.ExecuteScriptAsync("document.addEventListener('contextmenu',function(e){e.preventDefault();},true);document.addEventListener('keydown',function(e){if((e.key==='F12')||((e.ctrlKey||e.metaKey)&&['u','s'].includes(e.key.toLowerCase()))){e.preventDefault();}},true);"); Trace("Account document hardening requested; native bridge remains disabled."); }
            catch (Exception ex) { Trace("Account document hardening failed: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Polls up to 100 rounds with 100 ms pauses, about ten seconds plus script time. Each
        /// round first looks for a loaded value in the four fields, then reads pane metadata.
        /// </summary>
        async void NavigationDone(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            string result = null;
            bool confirmed = false;
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (!IsDisposed)
                    {
                        string script = "(function(){const ids=['tactical-id-code','tactical-account-score','tactical-vault-balance','tactical-rank'];for(const id of ids){const node=document.getElementById(id);const value=node&&(node.value!==undefined?node.value:node.textContent);if(value&&value.trim()&&value!=='—'&&value!=='LOADING'&&!/loading|status|error/i.test(node.textContent)){return true;}}return false;})()";
                        if (accountView.CoreWebView2 != null && String.Equals(await accountView.CoreWebView2.ExecuteScriptAsync(script), "true", StringComparison.OrdinalIgnoreCase))
                        {
                            confirmed = true;
                            break;
                        }
                        var pane = accountView.CoreWebView2 == null ? null : await accountView.CoreWebView2.ExecuteScriptAsync("JSON.stringify([ordexes,hagatha,devilSquare].map(x=>{if(!x)return[0];const meta=x['data-meta']&&x['data-meta']!=='custom'?JSON.parse(x['data-meta']):(window.tacticalMeta&&window.tacticalMeta[x.dataset.page]||[0,0]);return meta;}).flat())");
                        // The pane is accepted only if the JSON holds a quoted string and no "0"
                        // string entry; confirmation then requires a body size of exactly 1600 by
                        // 890.
                        if (pane != null && pane.Contains("\"") && !pane.Contains("\"0\""))
                        {
                            result = pane;
                            string rss = null;
                            // The private memory size is only written to the trace.
                            using (var process = Process.GetCurrentProcess()) rss = process.PrivateMemorySize64.ToString(CultureInfo.InvariantCulture);
                            confirmed = accountView.CoreWebView2 != null && String.Equals(await accountView.CoreWebView2.ExecuteScriptAsync("[document.body.scrollWidth,document.body.scrollHeight].join(',')"), "1600,890");
                            Trace("Account strict canonical profile; width=" + (confirmed ? "1600" : "invalid") + "; rss=" + rss);
                            break;
                        }
                        result = null;
                    }
                }
                catch (Exception) { /* Page may still be loading. */ }
                await Task.Delay(100);
            }
            if (!IsDisposed && result == null && !confirmed) WebNotice("This section could not be proven. Use REFRESH or choose another section.");
            // The view is shown when the page showed loaded content, or when a pane result was
            // found and confirmed.
            if (!IsDisposed) accountView.Visible = confirmed;
        }

        /// <summary>
        /// Groups are 150 px wide at left 6; item buttons are 132 px wide at left 16.
        /// </summary>
        private const int SidebarWidth = 162;

        /// <summary>
        /// When set, AddGroup opens a group at once if it holds a command whose tools folder
        /// exists.
        /// </summary>
        private bool stage;

        /// <summary>
        /// True only when a client folder is set and its Tools subfolder of the given kind exists.
        /// </summary>
        private bool HasTools(string kind) { return !string.IsNullOrEmpty(state.Client) && Directory.Exists(Path.Combine(state.Client, "Tools", kind)); }

        void AddGroup(string title, string[][] items)
        {
            var group = new Panel { Height = 36, Width = SidebarWidth - 12, Left = 6, BackColor = Color.Transparent };
            var head = new FrostButton { Text = "▸  " + title, Width = SidebarWidth - 12, Height = 34, Left = 0, Top = 0, Font = new Font("Exo 2", 10.2f, FontStyle.Bold), Secondary = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18, 0, 0, 0) };
            bool expanded = false;
            int target = 36;
            // Each 14 ms tick moves the height a third of the remaining distance, at least 2 px,
            // snapping under 3. From 36 to 120 (two items): 64, 82, 94, 102, 108, 112, 114, 116,
            // 118, then 120.
            var slide = new System.Windows.Forms.Timer { Interval = 14 };
            slide.Tick += delegate
            {
                int delta = target - group.Height;
                if (Math.Abs(delta) < 3) { group.Height = target; slide.Stop(); }
                else group.Height += Math.Sign(delta) * Math.Max(2, Math.Abs(delta) / 3);
            };
            // Unlike a click, this only opens the group and never toggles it closed.
            var expand = new Action(delegate
            {
                expanded = true;
                head.Text = "▾  " + title;
                target = 36 + items.Length * 42;
                slide.Start();
            });
            head.Click += delegate
            {
                expanded = !expanded;
                head.Text = (expanded ? "▾  " : "▸  ") + title;
                target = expanded ? 36 + items.Length * 42 : 36;
                slide.Start();
            };
            // The slide timer is disposed when the form closes.
            FormClosed += delegate { slide.Dispose(); };
            group.Controls.Add(head);
            for (int i = 0; i < items.Length; i++)
            {
                var command = items[i][1];
                // Items stack 42 px apart starting at 38, just below the 34 px header; the Russian
                // setting selects the secondary styles.
                var b = new FrostButton { Text = items[i][0], Width = SidebarWidth - 30, Height = 36, Left = 16, Top = 38 + i * 42, Font = new Font("Exo 2", 8.6f, FontStyle.Bold), Secondary = this.state.Russian, SecondFace = this.state.Russian, Tag = command, TextAlign = ContentAlignment.MiddleLeft };
                navigation[command] = b;
                Action open = async delegate
                {
                    // Failures are caught inside the async delegate so no exception escapes it;
                    // only the exception type is traced.
                    try { await Command(command); }
                    catch (Exception ex)
                    {
                        WebNotice("This section could not be opened.");
                        Trace("Navigation failed: " + ex.GetType().Name);
                    }
                };
                b.Click += delegate { open(); };
                group.Controls.Add(b);
                // Requires stage and more than one item, plus a matching command whose Tools
                // folder exists.
                if (stage && items.Length > 1 && (("/client-support/specifications/".Equals(command, StringComparison.OrdinalIgnoreCase) && HasTools("advanced")) || ("/client-support/resources/".Equals(command, StringComparison.OrdinalIgnoreCase) && HasTools("classic")))) expand();
            }
            accountMenu.Controls.Add(group);
        }

        async Task ShowAccount(string command, string route)
        {
            // Nothing is queued when the environment is not ready; the user is told to retry.
            if (browserEnvironment == null) { WebNotice("The account center is still loading. Try again shortly."); return; }
            // The gate serializes setup, so overlapping clicks cannot attach the handlers twice.
            await accountInitGate.WaitAsync();
            try
            {
                if (!accountInitialized)
                {
                    await accountView.EnsureCoreWebView2Async(browserEnvironment);
                    var core = accountView.CoreWebView2;
                    ConfigureBrowser(core, true);
                    core.NavigationStarting += BrowserNavigation;
                    core.FrameNavigationStarting += FrameNavigation;
                    core.NewWindowRequested += NewWindow;
                    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                    core.WebResourceRequested += Resource;
                    core.NavigationCompleted += NavigationCompleted;
                    accountInitialized = true;
                    Trace("Isolated account WebView initialized; native bridge disabled.");
                }
            }
            finally { accountInitGate.Release(); }
            // The form may have closed during the awaits above, so the panes are not touched then.
            if (closed || IsDisposed) return;
            optionsPane.Visible = false;
            view.Visible = false;
            accountPane.Visible = true;
            accountPane.BringToFront();
            SelectNavigation(command);
            // The route is appended to Origin as plain text, so it must start with the path, such
            // as "/client-support/resources/".
            accountView.Source = new Uri(Origin + route);
        }
    }
}
