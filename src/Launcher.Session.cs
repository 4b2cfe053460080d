/*
 * Handles account sign-in and the signed-in account panels of the launcher form. A login binding
 * ties the name, password, button and notice controls to a submit handler. That handler fetches a
 * CSRF token if none is held, posts the credentials through SessionRequest, stores the returned
 * session snapshot and opens the account section. SessionRequest is the single route to the
 * session endpoint and refreshes the held CSRF token from every parsed response. OpenAccount shows
 * the web view and, for known sections, calls LoadPanel. LoadPanel fetches section data under a
 * gate and drops results made stale by comparing session and panel generation counters captured
 * before awaiting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Policy;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Timers;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace MivaBex
{
    public partial class Launcher : Form
    {
        /// <summary>
        /// Groups one set of login controls with their owning launcher so the handlers can reach
        /// both; no field is null-checked, so all must be set before a handler runs.
        /// </summary>
        private sealed class LoginBinding
        {
            public TextBox name;
            public TextBox password;
            public FrostButton submit;
            public Label notice;
            public Launcher launcher;

            public async void Submit(object sender, EventArgs args)
            {
                // The signingIn flag rejects a second submit while the first is still awaiting;
                // finally resets it so a failed attempt does not leave the form stuck.
                if (launcher.signingIn) return;
                launcher.signingIn = true;
                submit.Enabled = false;
                notice.Text = "Verifying your account…";
                try
                {
                    // Names must be 4 to 10 ASCII letters or digits, so "ab1" fails at three
                    // characters; passwords under 4 characters are also rejected before any
                    // network call.
                    if (!Regex.IsMatch(name.Text, "^[A-Za-z0-9]{4,10}$") || password.Text.Length < 4) throw new Exception("Enter your account and password.");
                    // A GET with no fields makes SessionRequest store a fresh CSRF token, which
                    // the login post then carries.
                    if (String.IsNullOrEmpty(launcher.sessionCsrf)) await launcher.SessionRequest(null);
                    Dictionary<string, object> result = await launcher.SessionRequest(new Dictionary<string, string> {{ "action", "login" }, { "username", name.Text }, { "password", password.Text }, { "mivabex_csrf", launcher.sessionCsrf ?? "" }});
                    // A missing or false "authenticated" flag counts as failure even when the HTTP
                    // status was successful.
                    if (!result.ContainsKey("authenticated") || !Convert.ToBoolean(result["authenticated"])) throw new Exception("Account verification failed.");
                    password.Clear();
                    launcher.sessionSnapshot = result;
                    launcher.signedIn = true;
                    launcher.accountMenu.Visible = true;
                    launcher.loginPane.Visible = false;
                    launcher.RefreshNativeControls();
                    await launcher.OpenAccount("account", "");
                    notice.Text = "Your game account unlocks your launcher. Passwords are never saved.";
                }
                catch (Exception ex)
                {
                    password.Clear();
                    // HttpClient timeouts surface as TaskCanceledException and, like connection
                    // errors, get a generic message; any other exception, including validation and
                    // server error text, is shown as its own message.
                    notice.Text = ex is HttpRequestException || ex is TaskCanceledException ? "Cannot reach the sign-in service. Try again." : ex.Message;
                    launcher.LockAccount();
                }
                finally
                {
                    launcher.signingIn = false;
                    submit.Enabled = true;
                }
            }

            public void SubmitOnEnter(object sender, KeyEventArgs args)
            {
                if (args.KeyCode == Keys.Return)
                {
                    // Suppressing the key press stops the Return key reaching the text box, and
                    // PerformClick sends it through the same Submit path as a click.
                    args.SuppressKeyPress = true;
                    submit.PerformClick();
                }
            }
        }

        async Task<Dictionary<string, object>> SessionRequest(Dictionary<string, string> fields)
        {
            // A null field set means a GET that only reads session state; otherwise the fields are
            // posted form-encoded.
            HttpResponseMessage response = fields == null ? await sessionHttp.GetAsync(Origin + "api/launcher-session.php") : await sessionHttp.PostAsync(Origin + "api/launcher-session.php", new FormUrlEncodedContent(fields));
            using (response)
            {
                // The body is read in full, then rejected if it exceeds 262144 characters.
                string text = await response.Content.ReadAsStringAsync(); if (text.Length > 262144) throw new Exception("Session response unavailable.");
                // A response that is not JSON, such as an HTML error page, is rejected before
                // parsing.
                if (response.Content.Headers.ContentType == null || response.Content.Headers.ContentType.MediaType != "application/json") throw new IOException("Sign-in service is unavailable. Please retry shortly.");
                Dictionary<string, object> result;
                try { result = json.Deserialize<Dictionary<string, object>>(text); }
                catch { throw new IOException("Sign-in response is unavailable. Please retry shortly."); }
                if (result == null) throw new IOException("Sign-in response is unavailable.");
                object token;
                // The token is taken before the status check, so even an error response updates
                // sessionCsrf for the next attempt.
                if (result.TryGetValue("csrf", out token)) sessionCsrf = Convert.ToString(token);
                // On a failure status the server's "error" text becomes the exception message that
                // Submit shows.
                if (!response.IsSuccessStatusCode) throw new Exception(result.ContainsKey("error") ? Convert.ToString(result["error"]) : "Sign-in unavailable.");
                return result;
            }
        }

        async Task<bool> ConfirmSession()
        {
            // If a sign-out or new sign-in changes sessionGeneration during the await, the result
            // is dropped without locking the account; other failures lock it.
            int generation = sessionGeneration;
            try
            {
                Dictionary<string, object> result = await SessionRequest(null);
                if (closed || generation != sessionGeneration) return false;
                if (!result.ContainsKey("authenticated") || !Convert.ToBoolean(result["authenticated"])) { LockAccount(); return false; }
                sessionSnapshot = result;
                return signedIn;
            }
            catch { if (!closed && generation == sessionGeneration) LockAccount(); return false; }
        }

        async Task LoadPanel(string section)
        {
            int generation = sessionGeneration;
            // Each call takes the next panel number, so older loads waiting on the gate or the
            // network see a mismatch and return without publishing; after clicks on "characters"
            // then "rewards", the first holds 1, finds panelGeneration at 2 and quits.
            int panel = panelGeneration + 1;
            panelGeneration = panel;
            // Requests run one at a time; finally releases the gate, and failures publish an error
            // panel only when this load is still current.
            await panelGate.WaitAsync();
            try
            {
                if (!signedIn || generation != sessionGeneration || panel != panelGeneration) return;
                using (HttpResponseMessage response = await sessionHttp.GetAsync(Origin + "api/launcher-data.php?section=" + Uri.EscapeDataString(section)))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) { if (generation == sessionGeneration) LockAccount(); return; }
                    string text = await response.Content.ReadAsStringAsync(); if (text.Length > 524288) throw new Exception("Account response unavailable.");
                    Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(text);
                    // State is checked again because it may have changed while the request was in
                    // flight.
                    if (closed || !signedIn || generation != sessionGeneration || panel != panelGeneration) return;
                    if (result == null) throw new Exception("Account response unavailable.");
                    object token;
                    // Action tokens move into fields and are removed so they are not part of the
                    // published snapshot.
                    if (result.TryGetValue("claimCsrf", out token)) { claimCsrf = Convert.ToString(token); result.Remove("claimCsrf"); }
                    if (result.TryGetValue("switchCsrf", out token)) { switchCsrf = Convert.ToString(token); result.Remove("switchCsrf"); }
                    if (result.TryGetValue("addCsrf", out token)) { addCsrf = Convert.ToString(token); result.Remove("addCsrf"); }
                    panelSnapshot = result;
                    PublishPanel();
                }
            }
            catch { if (!closed && signedIn && generation == sessionGeneration && panel == panelGeneration) { panelSnapshot = new Dictionary<string, object> {{ "title", "Your realm" }, { "error", "This account section is temporarily unavailable. Select it again to retry." }}; PublishPanel(); } }
            finally { panelGate.Release(); }
        }

        async Task OpenAccount(string command, string route)
        {
            if (!signedIn) { LockAccount(); return; }
            loginPane.Visible = false; accountPane.Visible = false; standalonePane.Visible = false; optionsPane.Visible = false; view.Visible = true; view.BringToFront();
            SelectNavigation(command);
            panelSection = command;
            // A placeholder is shown while loading; sessionSnapshot must contain "account", or the
            // indexer throws.
            panelSnapshot = new Dictionary<string, object> {{ "section", command }, { "title", command == "account" ? "Your realm" : command.ToUpperInvariant() }, { "account", Convert.ToString(sessionSnapshot["account"]) }, { "empty", "Loading your account…" }};
            // Navigating to the account page renders the snapshot once it loads; if the page is
            // already showing, the snapshot is published directly.
            if (view.Source == null || view.Source.AbsolutePath != "/account.html") view.Source = new Uri("https://launcher.mivabex.local/account.html"); else PublishPanel();
            // Only listed sections fetch data; any other command bumps panelGeneration to cancel
            // pending loads and shows a not-connected message.
            if (new[] {"account", "characters", "rewards", "donatequests", "activity", "gameaccounts", "store", "adventure", "systems", "guides", "rankings", "treasure"}.Contains(command)) await LoadPanel(command);
            else { panelGeneration++; panelSnapshot = new Dictionary<string, object> {{ "section", command }, { "title", command.ToUpperInvariant() }, { "account", Convert.ToString(sessionSnapshot["account"]) }, { "empty", "This launcher section is not connected yet." }}; }
            // The second check pushes the final snapshot after loading completes.
            if (view.Source == null || view.Source.AbsolutePath != "/account.html") view.Source = new Uri("https://launcher.mivabex.local/account.html"); else PublishPanel();
        }
    }
}
