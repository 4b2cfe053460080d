/*
 * Hosts the launcher's WebView2 page and turns the string commands it posts into actions: window
 * control, account pages, choosing the client folder, updating and starting the game. Open builds
 * the browser, wires its events to local handlers and loads the account page. Command is the
 * single dispatcher for both web messages and the ActivateNavigation wrappers, so sign-in and busy
 * checks apply the same way to each caller. DownloadBytes fetches files from Origin with a size
 * cap and a timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
namespace MivaBex
{
public partial class Launcher : Form
{
    private async Task Open()
    {
        try
        {
            // The browser profile lives in a "WebView" folder under local, and the view must be
            // given this environment before its CoreWebView2 exists.
            browserEnvironment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(local, "WebView"), null);
            await view.EnsureCoreWebView2Async(browserEnvironment);
            Trace("WebView2 initialized; runtime=" + view.CoreWebView2.Environment.BrowserVersionString);
            ConfigureBrowser(view.CoreWebView2, false);
            // All handlers are attached before Source is set, so the first navigation and its
            // resource requests are already routed.
            view.CoreWebView2.AddWebResourceRequestedFilter("https://launcher.mivabex.local/*", CoreWebView2WebResourceContext.All);
            view.CoreWebView2.WebResourceRequested += HandleLocalResource;
            view.CoreWebView2.NewWindowRequested += AccountGesture;
            view.CoreWebView2.NavigationStarting += LocalNavigation;
            view.CoreWebView2.FrameNavigationStarting += BlockNavigation;
            view.CoreWebView2.WebMessageReceived += async (s, e) =>
            {
                // Messages from any page outside the local launcher UI are dropped unread.
                if (!NavigationPolicy.IsLocalUiUri(e.Source))
                    return;

                try
                {
                    // This handler is an async lambda, so an exception escaping it would not reach
                    // Open's catch and is reported here instead.
                    await Command(e.TryGetWebMessageAsString());
                }
                catch (Exception ex)
                {
                    Error(ex);
                }
            };
            view.CoreWebView2.NavigationCompleted += async (s, e) =>
            {
                if (!e.IsSuccess)
                    return;

                PublishPanel();
                // timer.Enabled serves as a first-load guard: only the first successful navigation
                // starts the timer and runs a non-forced Sync, while later ones only republish the
                // panel.
                if (timer.Enabled)
                    return;

                timer.Start();
                await Sync(false);
            };
            LockAccount();
            view.Source = new Uri("https://launcher.mivabex.local/account.html");
            try
            {
                // A failed session request is ignored, since the page is already loading in a
                // locked state.
                await SessionRequest(null);
            }
            catch
            {
            }
        }
        catch (Exception e)
        {
            // Any setup failure, such as a missing runtime, ends with this message and closes the
            // form.
            MessageBox.Show("Install Microsoft Edge WebView2 Runtime, then reopen the launcher.\n\n" + e.Message, "MU Beyond");
            Close();
        }
    }

    private async Task Command(string command)
    {
        if (command == "close")
        {
            Close();
            return;
        }

        if (command == "minimize")
        {
            WindowState = FormWindowState.Minimized;
            return;
        }

        // Until sign-in, only close, minimize, choose and update get past this point, and
        // everything else relocks the account view.
        if (!signedIn && command != "choose" && command != "update")
        {
            LockAccount();
            return;
        }

        if (command.StartsWith("switch:", StringComparison.Ordinal) || command.StartsWith("addaccount:", StringComparison.Ordinal) || command.StartsWith("panelready:", StringComparison.Ordinal) || command.StartsWith("logout:", StringComparison.Ordinal) || command.StartsWith("claim:", StringComparison.Ordinal) || command.StartsWith("hero:", StringComparison.Ordinal))
        {
            await AccountCommand(command);
            return;
        }

        if (command == "home")
        {
            await OpenAccount("account", "");
            return;
        }

        if (command == "options")
        {
            ShowOptions();
            return;
        }

        // routes maps a command name to the second argument passed to OpenAccount.
        if (routes.ContainsKey(command))
        {
            await OpenAccount(command, routes[command]);
            return;
        }

        // Account and page commands above still run during a sync, but choose, update and play are
        // ignored while busy.
        if (busy)
            return;

        if (command == "choose")
        {
            // A leftover journal means an interrupted update, which is recovered on a worker
            // thread before the folder can change.
            if (File.Exists(ActiveJournal))
            {
                if (GameRunning())
                    throw new Exception("Close the game before recovering the unfinished update.");

                await Task.Run(() => Recover());
            }

            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose your existing MU Beyond client folder";
                dialog.SelectedPath = state.Client ?? "";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    if (!Directory.Exists(Path.Combine(dialog.SelectedPath, "Data")) || !File.Exists(Path.Combine(dialog.SelectedPath, "main.exe")))
                        throw new Exception("Select the full game client folder containing Data and main.exe.");

                    // Only Origin and UpdateKey carry over; clearing current and verified makes
                    // the forced Sync check every file in the new folder.
                    state = new State { Origin = state.Origin, UpdateKey = state.UpdateKey };
                    state.Client = Path.GetFullPath(dialog.SelectedPath);
                    current = null;
                    verified.Clear();
                    SaveState();
                    await Sync(force: true);
                }
            }

            return;
        }

        if (command == "update")
        {
            await Sync(force: true);
            return;
        }

        if (command == "play")
        {
            if (accountMutation)
                return;

            await Sync(force: false);
            // Each await can change state, so ready, busy, sign-in and a running game are checked
            // again after Sync and after ConfirmSession.
            if (!ready || busy || GameRunning())
                return;

            bool confirmed = await ConfirmSession();
            if (!confirmed || !signedIn || busy || GameRunning())
                return;

            // Two starter names are tried in order, and the first that exists is used.
            string starter = Path.Combine(state.Client, "1 - Start Game.exe");
            if (!File.Exists(starter))
                starter = Path.Combine(state.Client, "StartGame.exe");

            if (!File.Exists(starter))
                throw new Exception("Game starter is missing. Restore the complete client first.");

            ProcessStartInfo info = new ProcessStartInfo(starter);
            info.WorkingDirectory = state.Client;
            info.UseShellExecute = true;
            Process.Start(info);
            Report("Game starting", "Automatic updates resume after the game closes.", 100, canPlay: false);
        }
    }

    private async Task<byte[]> DownloadBytes(string path, long max)
    {
        // One two-minute token covers both the wait for headers and every body read.
        using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2.0)))
        using (HttpResponseMessage response = await http.GetAsync(Origin + path, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
        {
            response.EnsureSuccessStatusCode();
            // A missing Content-Length compares as false here, so the loop below enforces max. For
            // example, with max 1,000,000 and 983,040 bytes buffered, the next 65,536-byte chunk
            // would reach 1,048,576 and throws before it is written.
            if (response.Content.Headers.ContentLength > max)
                throw new Exception("Download exceeds expected size.");

            using (Stream stream = await response.Content.ReadAsStreamAsync())
            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[65536];
                int read;
                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, timeout.Token)) > 0)
                {
                    if (buffer.Length + read > max)
                        throw new Exception("Download exceeds expected size.");

                    buffer.Write(chunk, 0, read);
                }

                return buffer.ToArray();
            }
        }
    }

    private bool opened;

    /// <summary>
    /// The first call opens the launcher (nothing else starts Open); later calls, from the
    /// one-minute timer, check the game files.
    /// </summary>
    private async Task RefreshStatus()
    {
        if (opened)
        {
            await Sync(false);
            return;
        }

        // The flag is set before awaiting Open, so a call arriving while Open runs goes to Sync
        // instead of opening a second time.
        opened = true;
        await Open();
    }

    /// <summary>
    /// Gives callers outside the web page the same command path, with exceptions reported through
    /// Error rather than thrown.
    /// </summary>
    private async Task ActivateNavigation(string command)
    {
        try
        {
            await Command(command);
        }
        catch (Exception ex)
        {
            Error(ex);
        }
    }

    private Task UpdateAsync() { return ActivateNavigation("update"); }

    private Task PlayAsync() { return ActivateNavigation("play"); }

    private Task ChooseFolderAsync() { return ActivateNavigation("choose"); }
}
}
