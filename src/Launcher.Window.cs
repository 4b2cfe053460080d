/*
 * Shows the launcher as a borderless form whose outline and background come from a 1024×768 frame
 * image scaled to the client area, with a sparkle animation on the right and a top strip that
 * reports a different hit-test result. The constructor sets up two HTTP clients and loads the
 * saved State from Config, then looks for a game client directory beside or above the executable.
 * It builds the shell and the frame chrome, in that order. After the form is shown it refreshes
 * the status, then again every minute. Closing is refused while a file operation is busy;
 * otherwise it cancels pending requests and disposes both clients.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace MivaBex
{
    public partial class Launcher : Form
    {
        private string Origin { get { return state.Origin; } }
        /// <summary>
        /// The JSON length limit is 1024 × 1024 × 16 = 16,777,216 characters.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 16 };
        private readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Per-user data folder under LocalApplicationData; the constructor creates it before
        /// reading Config.
        /// </summary>
        private readonly string local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivaBex", "PlayerLauncher");
        private readonly WebView2 view = new WebView2();
        private readonly WebView2 accountView = new WebView2();
        private readonly Panel loginPane = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(5, 20, 33) };
        private readonly FlowLayoutPanel standalonePane = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.FromArgb(5, 20, 33), Padding = new Padding(20) };
        /// <summary>
        /// Redirects are not followed, and cookies persist only in this client's own container;
        /// FormClosing cancels its requests and disposes it.
        /// </summary>
        private readonly HttpClient sessionHttp = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = true,
            CookieContainer = new CookieContainer()
        }) { Timeout = TimeSpan.FromSeconds(20) };
        private Control accountMenu;
        private bool signedIn;
        private bool signingIn;
        private string sessionCsrf, panelSection = "account", claimCsrf;
        /// <summary>
        /// FormClosing increments sessionGeneration.
        /// </summary>
        private int sessionGeneration, panelGeneration;
        private bool claiming;
        private Dictionary<string, object> sessionSnapshot;
        private bool accountMutation;
        private string switchCsrf, addCsrf;
        private Dictionary<string, object> panelSnapshot;
        /// <summary>
        /// Each semaphore admits one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim panelGate = new SemaphoreSlim(1, 1);
        private readonly Panel optionsPane = new Panel { Dock = DockStyle.Fill, Visible = false, AutoScroll = true, BackColor = Color.FromArgb(5, 20, 33) };
        private readonly Panel accountPane = new Panel { Dock = DockStyle.Fill, Visible = false };
        private readonly Label nativeTitle = new Label(), nativeDetail = new Label(), webStatus = new Label();
        private readonly FrostProgress nativeProgress = new FrostProgress();
        private readonly FrostButton nativePlay = new FrostButton();
        private readonly FrostButton nativeChoose = new FrostButton();
        private readonly FrostButton nativeUpdate = new FrostButton();
        private readonly FrostButton paymentContinue = new FrostButton();
        private readonly Dictionary<string, FrostButton> navigation = new Dictionary<string, FrostButton>();
        private readonly SemaphoreSlim accountInitGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keys are matched case-sensitively; "website" maps to an empty relative path, and
        /// "events" and "guides" share the same path.
        /// </summary>
        private readonly Dictionary<string, string> routes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"account","usercp/"},{"gameaccounts","usercp/gameaccounts/"},{"characters","usercp/hero/"},{"store","donation/"},
            {"donatequests","usercp/donatequests/"},{"rewards","usercp/rewards/"},{"adventure","usercp/adventure/"},
            {"treasure","usercp/adventure/?tab=vault"},{"systems","systems/"},{"guides","guides/"},
            {"rankings","rankings/"},{"news","news/"},{"events","guides/"},{"website",""},{"download","downloads/"}
        };
        private CoreWebView2Environment browserEnvironment;
        private bool accountInitialized, canPlayReported;
        private string pendingPayment;
        /// <summary>
        /// Ticks every 60 seconds, but only after the first Shown refresh starts it.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 60000 }; private readonly HttpClient http;
        /// <summary>
        /// File names are matched ignoring case.
        /// </summary>
        private readonly Dictionary<string, FileStamp> verified = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
        private State state = new State();
        private bool busy, ready, closed; private Feed current;
        private long loggedRevision = -1; private string loggedReady;
        /// <summary>
        /// 70 ms is about 14 repaints per second of the sparkle strip.
        /// </summary>
        private readonly Timer frostTimer = new Timer { Interval = 70 };
        private readonly Stopwatch frostClock = Stopwatch.StartNew();
        private Bitmap frostFrame;
        private TableLayoutPanel shellGrid;
        private Label chromeTitle;
        private FrostButton chromeMinimize, chromeClose;
        private readonly Dictionary<string, Action> revealMenu = new Dictionary<string, Action>();
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Returns without doing anything until the frame and shellGrid exist and the client is at
        /// least 300 px wide. It scans every second row of the frame and adds one rectangle per run
        /// of pixels with alpha of at least 24, scaled by sx and sy. For example, at a client size
        /// of 1280×960, sx = sy = 1.25, so a run from x 100 to 199 on row 10 becomes the rectangle
        /// (125, 12.5, 125 × 2.5).
        /// </summary>
        private void ShapeFrostWindow() {
            if (frostFrame == null || shellGrid == null || ClientSize.Width < 300) return;
            float sx = ClientSize.Width / 1024f, sy = ClientSize.Height / 768f;
            using (GraphicsPath p = new GraphicsPath()) {
                for (int y = 0; y < 768; y += 2) {
                    int start = -1;
                    // The loop runs to x = 1024, which counts as invisible, so a run that touches
                    // the right edge still gets closed.
                    for (int x = 0; x <= 1024; x++) {
                        bool visible = x < 1024 && frostFrame.GetPixel(x, y).A >= 24;
                        if (visible && start < 0) start = x;
                        if (!visible && start >= 0) { p.AddRectangle(new RectangleF(start * sx, y * sy, (x - start) * sx, Math.Min(2, 768 - y) * sy)); start = -1; }
                    }
                }
                // The old region is disposed only after the new one is assigned.
                Region old = Region; Region = new Region(p);
                if (old != null) old.Dispose();
            }
            // Places the grid and the two chrome buttons at fixed frame coordinates, scaled to the
            // current client size.
            shellGrid.SetBounds((int)(25 * sx), (int)(130 * sy), (int)(564 * sx), (int)(568 * sy));
            chromeTitle.Visible = false;
            chromeMinimize.SetBounds((int)(501 * sx), (int)(94 * sy), 38, 31);
            chromeClose.SetBounds((int)(537 * sx), (int)(94 * sy), 38, 31);
            Invalidate();
        }
        /// <summary>
        /// Image.FromStream needs its stream kept open, so the image is copied into a new Bitmap
        /// and the file can be released.
        /// </summary>
        private void BuildFrostChrome() {
            string path = Path.Combine(baseDir, "ui", "assets", "j-frost-frame.png");
            using (FileStream stream = File.OpenRead(path))
            using (Image image = Image.FromStream(stream)) frostFrame = new Bitmap(image);
            chromeTitle = new Label { Text = "", Visible=false, AutoSize = false, ForeColor = Color.FromArgb(164,228,251), BackColor = Color.FromArgb(5,18,30), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.SizeAll };
            chromeTitle.MouseDown += (s,e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); } };
            Controls.Add(chromeTitle);
            chromeMinimize = ButtonFor("—", 32, () => WindowState = FormWindowState.Minimized);
            chromeClose = ButtonFor("×", 32, Close);
            chromeClose.Chrome = chromeMinimize.Chrome = true;
            chromeClose.Font = chromeMinimize.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            chromeClose.AccessibleName = "Close launcher"; chromeMinimize.AccessibleName = "Minimize launcher";
            Controls.Add(chromeMinimize); Controls.Add(chromeClose);
            // Each resize rebuilds the window outline from the frame's alpha values.
            Resize += (s,e) => ShapeFrostWindow();
            // This call takes effect only if shellGrid is already set; Shown calls it again.
            ShapeFrostWindow();
            // Only the strip starting at 64% of the width is invalidated, which covers the
            // sparkles at 72–93%. The +1 makes up for rounding down. Nothing repaints while the
            // form is minimized or unfocused.
            frostTimer.Tick += (s,e) => { if (WindowState != FormWindowState.Minimized && ContainsFocus) Invalidate(new Rectangle((int)(ClientSize.Width * .64), 0, (int)(ClientSize.Width * .36) + 1, ClientSize.Height)); };
            frostTimer.Start();
            // The timer and the frame bitmap are released when the form closes.
            FormClosed += (s,e) => { frostTimer.Stop(); frostTimer.Dispose(); if (frostFrame != null) frostFrame.Dispose(); };
        }
        /// <summary>
        /// Draws the frame stretched over the client area, then a 3×3 grid of crosses at x = 72%,
        /// 82.5% and 93% and y = 18%, 42% and 66%. Each cross fades by max(0, sin(1.3t + 1.7i))^12,
        /// which gives short, sharp flashes. Values below 0.03 are skipped. The alpha is fade × 180
        /// and the arm length is 3 + 9 × fade, so fade 1 gives alpha 180 and a 12 px arm, and fade
        /// 0.5 gives alpha 90 and 7.5 px. Crosses 0, 3 and 6 use the warm color.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (frostFrame != null) {
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(frostFrame, ClientRectangle, new Rectangle(0, 0, 1024, 768), GraphicsUnit.Pixel);
                if (SystemInformation.UIEffectsEnabled) {
                    double time = frostClock.Elapsed.TotalSeconds;
                    for (int i = 0; i < 9; i++) {
                        float px = ClientSize.Width * (.72f + (i % 3) * .105f);
                        float py = ClientSize.Height * (.18f + (i / 3) * .24f);
                        float fade = (float)Math.Pow(Math.Max(0, Math.Sin(time * 1.3 + i * 1.7)), 12);
                        if (fade < .03f) continue;
                        using (Pen pen = new Pen(Color.FromArgb((int)(fade * 180), i % 3 == 0 ? Color.FromArgb(255, 221, 145) : Color.FromArgb(145,229,255)), 1f)) {
                            float r = 3f + 9f * fade;
                            e.Graphics.DrawLine(pen, px - r, py, px + r, py);
                            e.Graphics.DrawLine(pen, px, py - r, px, py + r);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// For message 0x84 the default handling runs first. If it returns 1 and the point lies in
        /// the top 14% of the client height, the result becomes 2. The screen point is unpacked
        /// from LParam as two signed 16-bit halves, so negative coordinates keep their sign.
        /// </summary>
        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x84) {
                base.WndProc(ref m);
                if ((int)m.Result == 1) {
                    Point point = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
                    if (point.Y < ClientSize.Height * .14) m.Result = new IntPtr(2);
                }
            } else base.WndProc(ref m);
        }
        /// <summary>
        /// Creates a focusable button 34 px high with a 4 px margin that runs the given action on
        /// each click.
        /// </summary>
        private FrostButton ButtonFor(string text, int width, Action action) {
            FrostButton b = new FrostButton { Text=text, Width=width, Height=34, Margin=new Padding(4), TabStop=true };
            b.Click += (s,e) => action();
            return b;
        }

        public Launcher()
        {
            Text = "ObteTra 1.3.1 — Season 22 Part 2";
            FormBorderStyle = FormBorderStyle.None;
            Padding = Padding.Empty;
            // The height is the working-area height minus 24, capped at 1140; the width is 4/3 of
            // that, capped at 1520. For example, a working area 1040 px high gives 1016 px and
            // 1354 px.
            ClientSize = new Size(
                Math.Min(1520, (Screen.PrimaryScreen.WorkingArea.Height - 24) * 4 / 3),
                Math.Min(1140, Screen.PrimaryScreen.WorkingArea.Height - 24));
            MinimumSize = new Size(900, 675);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(4, 14, 25);
            var h = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            // This setting applies to the whole process, not only to these clients.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The main client does not follow redirects, decompresses gzip and deflate, and allows
            // up to ten minutes per request.
            http = new HttpClient(h) { Timeout = TimeSpan.FromMinutes(10) }; http.DefaultRequestHeaders.UserAgent.ParseAdd("MivaBexLauncher/1.2");
            Directory.CreateDirectory(local);
            // An unreadable or invalid config, or one that deserializes to null, falls back to a
            // default State.
            try { if (File.Exists(Config)) state = json.Deserialize<State>(File.ReadAllText(Config)) ?? new State(); } catch { state = new State(); }
            NativeRuntime.Origin = state.Origin;
            // Checks baseDir and up to three parent directories for a Data folder and main.exe
            // together. The first match replaces any saved Client.
            var candidate=new DirectoryInfo(baseDir); for (int i=0;i<4 && candidate!=null;i++,candidate=candidate.Parent) if (Directory.Exists(Path.Combine(candidate.FullName,"Data")) && File.Exists(Path.Combine(candidate.FullName,"main.exe"))) { state.Client=candidate.FullName; break; }
            // Clears a saved Client that no longer has both main.exe and Data.
            if (string.IsNullOrEmpty(state.Client) || !File.Exists(Path.Combine(state.Client, "main.exe")) || !Directory.Exists(Path.Combine(state.Client, "Data"))) state.Client = null;
            BuildShell();
            BuildFrostChrome();
            Shown += async (s, e) =>
            {
                // The outline is rebuilt at the shown size, and the first refresh finishes before
                // the one-minute timer starts.
                WindowState=FormWindowState.Normal;
                ShapeFrostWindow();
                await RefreshStatus();
                timer.Start();
            };
            Trace("Launcher starting; client=" + (state.Client ?? "not selected") + "; developer=" + Developer);
            timer.Tick += async (s, e) => await RefreshStatus();
            FormClosing += (s, e) =>
            {
                // While busy is set, closing is cancelled and the user is told to wait.
                if (busy) { e.Cancel = true; Report("Finishing file operation", "Wait for the update to complete before closing.", 0, false); return; }
                // Setting closed and bumping sessionGeneration come before the clients are
                // disposed.
                closed = true; sessionGeneration++; timer.Stop(); sessionHttp.CancelPendingRequests(); sessionHttp.Dispose(); http.Dispose();
            };
        }
    }
}
