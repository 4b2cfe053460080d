/*
 * Builds a throwaway work folder for each test, starts the realm server on it and drives the
 * launcher form on one shared UI thread. A test creates a Harness, may change files or settings,
 * then calls Run with a body. Run posts the launcher's startup, the body and the shutdown to the
 * UI thread, and blocks the test thread until they finish or three minutes pass. Private launcher
 * state is read and invoked by reflection through Field and Call, and page traffic goes through
 * the view's PostedMessages, PostMessageFromPage and RequestFromPage. Dispose stops the realm and
 * deletes the work folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MivaBex.Realm;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivaBex.Tests
{
    /// <summary>
    /// A work folder with a copy of the game client stand-in, a patch folder of 123 files that the
    /// realm stand-in publishes, the realm itself and the launcher's settings.json. Run starts the
    /// Launcher form as Program does, on a UI thread of its own, and closes it afterwards.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// Walks up from the test output folder to the first ancestor that holds a stubs folder;
        /// every stub path below is built from it.
        /// </summary>
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// A fresh GUID in "N" form (32 hex digits, no dashes) for each instance keeps each test's
        /// files apart.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "mivabex-" + Guid.NewGuid().ToString("N"));
        public readonly RealmServer Realm;
        public Launcher Launcher;

        public Harness()
        {
            Copy(Path.Combine(Repo, "stubs", "client"), Client);
            // The patch folder starts as a copy of the client's Data and main.exe, then gains
            // Data/Patch with file-1.txt to file-120.txt, which the client lacks, so the
            // launcher's first check has files to download.
            Copy(Path.Combine(Client, "Data"), Path.Combine(Patch, "Data"));
            File.Copy(Path.Combine(Client, "main.exe"), Path.Combine(Patch, "main.exe"));
            Directory.CreateDirectory(Path.Combine(Patch, "Data", "Patch"));
            for (int i = 1; i <= 120; i++) File.WriteAllText(Path.Combine(Patch, "Data", "Patch", "file-" + i + ".txt"), "MivaBex patch file " + i);
            Copy(Path.Combine(Repo, "stubs", "realm", "roster-models"), Path.Combine(Work, "models"));
            // The realm publishes the patch folder and the copied models; because the models are
            // copies, HeroTests can delete one without touching the stubs.
            Realm = new RealmServer(Path.Combine(Repo, "stubs", "realm", "accounts.json"), Patch, Path.Combine(Work, "models"), 1);
            // Anonymous-type property names become the JSON keys: Client, Origin and UpdateKey.
            Settings(new { Client, Realm.Origin, UpdateKey = Realm.PublicKey });
        }

        public string Client { get { return Path.Combine(Work, "client"); } }
        public string Patch { get { return Path.Combine(Work, "patch"); } }
        /// <summary>
        /// Local lies under Work/data, the folder Run assigns to XDG_DATA_HOME; settings.json is
        /// written here before the launcher starts.
        /// </summary>
        public string Local { get { return Path.Combine(Work, "data", "MivaBex", "PlayerLauncher"); } }
        /// <summary>
        /// These members read private Launcher fields by name, so they only work after Run has
        /// created the launcher.
        /// </summary>
        public CoreWebView2 View { get { return Field<WebView2>("view").CoreWebView2; } }
        public string Status { get { return Field<Label>("nativeTitle").Text; } }
        public string Detail { get { return Field<Label>("nativeDetail").Text; } }
        public FrostButton Play { get { return Field<FrostButton>("nativePlay"); } }
        public bool Busy { get { return Field<bool>("busy"); } }

        public void Settings(object values)
        {
            Directory.CreateDirectory(Local);
            File.WriteAllText(Path.Combine(Local, "settings.json"), new JavaScriptSerializer().Serialize(values));
        }

        /// <summary>
        /// An unknown field name makes GetField return null and the call fail with
        /// NullReferenceException; for a bool field the cast unboxes the value.
        /// </summary>
        public T Field<T>(string name) { return (T)typeof(Launcher).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Launcher); }

        public object Call(string name, params object[] args)
        {
            // Invoke wraps whatever the method throws in TargetInvocationException. Rethrowing the
            // inner exception through ExceptionDispatchInfo keeps its type, message and stack, so
            // tests can compare the launcher's own messages. The bare throw only satisfies the
            // compiler, since Throw never returns.
            try { return typeof(Launcher).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(Launcher, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>The panel in the last {panel: …} message the launcher posted to the page.</summary>
        public Dictionary<string, object> Panel
        {
            get
            {
                // Every posted message is parsed as a JSON object. The result is null when no
                // message has a panel key, or when that key's value is not an object.
                var panel = View.PostedMessages.Select(m => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(m)).LastOrDefault(m => m.ContainsKey("panel"));
                return panel == null ? null : panel["panel"] as Dictionary<string, object>;
            }
        }

        /// <summary>One UI thread for every test: Mono's Windows Forms serves a single one per process.</summary>
        private static readonly SynchronizationContext Ui = StartUi();

        private static SynchronizationContext StartUi()
        {
            SynchronizationContext context = null;
            // The context is assigned on the new thread before ready is set, so after the Wait
            // below it is visible to the caller.
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
                ready.Set();
                // Application.Run without a form keeps the message loop alive for the life of the
                // process, and IsBackground lets the process exit without stopping it. Windows
                // Forms requires the STA apartment.
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context;
        }

        /// <summary>Starts the launcher, waits until its page is loaded and its first check is over, then runs body.</summary>
        public void Run(Func<Task> body)
        {
            var done = new TaskCompletionSource<bool>();
            // The async lambda runs on the UI thread, and every await in it resumes there, so the
            // launcher and the body touch controls only from that thread. done carries the outcome
            // back to the blocked test thread.
            Ui.Post(async state =>
            {
                Exception failure = null;
                try
                {
                    // The variable is process-wide, so this relies on tests running one at a time,
                    // as the CollectionBehavior attribute above sets.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Work, "data"));
                    Launcher = new Launcher();
                    Launcher.Show();
                    // Waiting until the timer is on and busy is off means the startup check has
                    // finished before the body runs.
                    await Until(() => View != null && View.Document != null && Field<System.Windows.Forms.Timer>("timer").Enabled && !Busy);
                    await body();
                }
                catch (Exception e) { failure = e; }
                // Closing waits for any check the body started. A failure here is reported only if
                // the body itself succeeded.
                try { await Until(() => !Busy); Launcher.Close(); Launcher.Dispose(); }
                catch (Exception e) { failure = failure ?? e; }
                if (failure == null) done.SetResult(true); else done.SetException(failure);
            }, null);
            // Task.Wait wraps a failure in AggregateException, which is unwrapped below so the
            // test sees the original exception. On timeout the UI work is left running.
            try { if (!done.Task.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("The test did not end in time."); }
            catch (AggregateException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        public static async Task Until(Func<bool> condition, int seconds = 30)
        {
            // Polls every 10 ms; on the UI thread each Task.Delay lets the message loop run
            // between checks. The condition is tested before the clock, so a condition already
            // true returns at once, and one still false after the given seconds (30 by default)
            // throws.
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); !condition(); await Task.Delay(10))
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("The launcher did not get there in time.");
        }

        /// <summary>Types into the sign-in pane and presses SIGN IN, as a player does.</summary>
        public async Task SignIn(string name = "frostfang", string password = "winter1")
        {
            // Relies on the first two text boxes in depth-first order being the name and the
            // password.
            var boxes = Controls(Field<Panel>("loginPane")).OfType<TextBox>().ToList();
            boxes[0].Text = name;
            boxes[1].Text = password;
            Controls(Field<Panel>("loginPane")).OfType<FrostButton>().Single(b => b.Text == "SIGN IN").PerformClick();
            await Until(() => !Field<bool>("signingIn"));
            // Stops when either the sign-in failed or a panel has been posted that has no empty
            // key; && binds tighter than ||.
            await Until(() => !Field<bool>("signedIn") || Panel != null && !Panel.ContainsKey("empty"));
        }

        /// <summary>
        /// Takes the notice to be the last label of the sign-in pane in depth-first order.
        /// </summary>
        public string Notice { get { return Controls(Field<Panel>("loginPane")).OfType<Label>().Last().Text; } }

        public static IEnumerable<Control> Controls(Control parent)
        {
            // Yields in depth-first pre-order: each control comes before its own descendants and
            // after the whole subtrees of its earlier siblings.
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandchild in Controls(child)) yield return grandchild;
            }
        }

        /// <summary>What the page receives for a GET of address, as text.</summary>
        public async Task<Tuple<int, string, string>> Get(string address)
        {
            CoreWebView2WebResourceResponse response = await View.RequestFromPage(address);
            // Item1 is the status code, Item2 the headers as one string and Item3 the body read to
            // the end.
            return Tuple.Create(response.StatusCode, response.Headers, new StreamReader(response.Content).ReadToEnd());
        }

        public void Dispose()
        {
            Realm.Dispose();
            // An IOException, as from a file still held open, leaves the folder behind instead of
            // failing the test.
            try { Directory.Delete(Work, true); } catch (IOException) { }
        }

        /// <summary>
        /// If no ancestor has a stubs folder, GetDirectoryName eventually returns null and the next
        /// Path.Combine throws.
        /// </summary>
        private static string FindRepo(string folder)
        {
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

        private static void Copy(string from, string to)
        {
            // Copies recursively; File.Copy does not overwrite, so the target must not already
            // hold a file of the same name.
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }
}
