/*
 * Holds the plain data records for update feeds, signed envelopes, change journals, saved launcher
 * state and file stamps, plus a static URL policy, two owner-drawn controls and the entry point.
 * Every public check in NavigationPolicy first passes the text through the shared SecureUri parse,
 * then tests the host, path or query. FrostButton and FrostProgress paint themselves and call
 * Invalidate whenever their visual state changes. Main allows one launcher per session by holding
 * a named mutex while the Launcher form runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MivaBex
{
	public class Entry
	{
		public string Path;

		public string Hash;

		public long Size;

		public string Role;
	}

	public class Feed
	{
		public int Format;

		public int Policy;

		public long Revision;

		public string PublishedUtc;

		public Entry[] Files;
	}

	public class Envelope
	{
		public string Payload;

		public string Signature;
	}

	public class Change
	{
		public string Path;

		public bool Existed;

		public string Before;

		public string After;

		public bool Attempted;
	}

	public class Journal
	{
		public string Root;

		public string Folder;

		public List<Change> Changes = new List<Change>();
	}

	public class State
	{
		public string Client;

		public long Revision;

		/// <summary>
		/// The default host is the one IsRealmUri accepts, so this default origin passes that
		/// check.
		/// </summary>
		public string Origin = "https://203.0.113.10/";

		public string UpdateKey;

		public int RepairCount;

		public int Port;

		public string Managed;

		public string Manifest;

		public string StandaloneUrl;

		public bool Russian;
	}

	public class FileStamp
	{
		public long Size;

		public long Modified;

		public string Hash;
	}

	public static class NavigationPolicy
	{
		/// <summary>
		/// The set ignores case, and every host that IsPaymentUri accepts is also in it, so any
		/// payment URI also passes IsApprovedExternalUri.
		/// </summary>
		private static readonly HashSet<string> ExternalHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{ "checkout.stripe.com", "billing.stripe.com", "buy.stripe.com", "pay.stripe.com", "docs.stripe.com",
		  "paypal.com", "www.paypal.com", "sandbox.paypal.com", "www.sandbox.paypal.com",
		  "learn.microsoft.com", "support.microsoft.com", "developer.microsoft.com", "dotnet.microsoft.com" };
		private static bool SecureUri(string text, out Uri uri)
		{
			uri = null;
			if (string.IsNullOrWhiteSpace(text) || text != text.Trim() || text.Any(char.IsControl) || text.Contains("\\")) return false;
			if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Port != 443) return false;
			// The slicing below assumes the raw text starts with this eight-character prefix.
			if (!text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
			// The authority runs from index 8 up to the first '/', '?' or '#', or to the end when
			// none follows.
			int marker = text.IndexOfAny(new char[] { '/', '?', '#' }, 8);
			var authority = marker < 0 ? text.Substring(8) : text.Substring(8, marker - 8);
			return authority.Length > 0 && authority.IndexOfAny(new char[] { ':', '@', '%' }) < 0 && string.Equals(authority, uri.Host, StringComparison.OrdinalIgnoreCase);
		}
		public static bool IsRealmUri(string text) { Uri u; return SecureUri(text, out u) && u.Host == "203.0.113.10"; }
		public static bool IsLocalResourceUri(string text) { Uri u; return SecureUri(text, out u) && u.Host == "launcher.mivabex.local"; }
		/// <summary>
		/// &amp;&amp; binds tighter than ||, so the empty-query rule covers only index and account.
		/// The hero page needs exactly "?character=N&amp;account=A", where N has 1 to 18 digits and
		/// no leading zero and A has 4 to 10 letters or digits. For example
		/// "?character=12&amp;account=ab12" passes and "?character=012&amp;account=ab12" fails.
		/// </summary>
		public static bool IsLocalUiUri(string text) { Uri u; return SecureUri(text, out u) && u.Host == "launcher.mivabex.local" && ((u.AbsolutePath == "/index.html" || u.AbsolutePath == "/account.html") && u.Query.Length == 0 || u.AbsolutePath == "/hero.html" && Regex.IsMatch(u.Query, "^\\?character=[1-9][0-9]{0,17}&account=[A-Za-z0-9]{4,10}$")); }
		public static bool IsApprovedExternalUri(string text) { Uri u; return SecureUri(text, out u) && ExternalHosts.Contains(u.Host); }
		public static bool IsPaymentUri(string text) { Uri u; return SecureUri(text, out u) && (u.Host == "checkout.stripe.com" || u.Host == "billing.stripe.com" || u.Host == "buy.stripe.com" || u.Host == "pay.stripe.com" || u.Host == "paypal.com" || u.Host == "www.paypal.com" || u.Host == "sandbox.paypal.com" || u.Host == "www.sandbox.paypal.com"); }
		/// <summary>
		/// An approved host is not enough on its own: the open must also come from a user action.
		/// </summary>
		public static bool CanOpenExternal(string text, bool userInitiated) { return userInitiated && IsApprovedExternalUri(text); }
	}

	public class FrostButton : Button
	{
		/// <summary>
		/// Set on mouse enter and cleared on leave, so the button paints its highlighted gradient
		/// and border while the pointer is over it.
		/// </summary>
		private bool hover;

		public bool Selected;

		public bool Chrome;

		public bool Secondary;

		public bool SecondFace;

		public FrostButton()
		{
			FlatStyle = FlatStyle.Flat;
			FlatAppearance.BorderSize = 0;
			ForeColor = Color.FromArgb(211, 241, 255);
			BackColor = Color.FromArgb(8, 31, 47);
			Font = new Font("Segoe UI", 9f, FontStyle.Bold);
			Cursor = Cursors.Hand;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			hover = true;
			Invalidate();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			hover = false;
			Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Inset by one pixel and shrunk by three, so the one-pixel border stays inside the
			// client area.
			Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			using (GraphicsPath p = new GraphicsPath())
			{
				// Cuts 8-pixel bevels at the top-left and bottom-right corners.
				p.AddPolygon(new Point[] { new Point(r.Left + 8, r.Top), new Point(r.Right, r.Top), new Point(r.Right, r.Bottom - 8), new Point(r.Right - 8, r.Bottom), new Point(r.Left, r.Bottom), new Point(r.Left, r.Top + 8) });
				using (LinearGradientBrush b = new LinearGradientBrush(r, (Selected || hover) ? Color.FromArgb(25, 105, 143) : Color.FromArgb(12, 37, 53), Color.FromArgb(3, 13, 24), 65f))
				{
					e.Graphics.FillPath(b, p);
				}
				using (Pen border = new Pen((Selected || hover) ? Color.FromArgb(137, 231, 255) : Color.FromArgb(39, 88, 112)))
				{
					e.Graphics.DrawPath(border, p);
				}
				if (Selected)
				{
					using (Pen glow = new Pen(Color.FromArgb(149, 235, 255), 2f))
					{
						e.Graphics.DrawLine(glow, 9, r.Bottom - 1, r.Right - 9, r.Bottom - 1);
					}
				}
			}
			// Adds a light edge along the top and left and a dark edge along the bottom and right,
			// for a raised look.
			if (Chrome)
			{
				using (Pen lit = new Pen(Color.FromArgb(140, 184, 235, 255), 2f))
				{
					e.Graphics.DrawLine(lit, 9, 3, Width - 5, 3);
					e.Graphics.DrawLine(lit, 3, 9, 3, Height - 5);
				}
				using (Pen shadow = new Pen(Color.FromArgb(220, 0, 5, 12), 3f))
				{
					e.Graphics.DrawLine(shadow, 9, Height - 3, Width - 10, Height - 3);
					e.Graphics.DrawLine(shadow, Width - 3, 5, Width - 3, Height - 10);
				}
			}
			TextRenderer.DrawText(e.Graphics, Text, Font, r, Enabled ? ForeColor : Color.FromArgb(95, 117, 133), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
			if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(6, 6, Width - 12, Height - 12));
		}
	}

	public class FrostProgress : Control
	{
		private int value;

		public FrostProgress()
		{
			Height = 5;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
		}

		/// <summary>
		/// Clamps to 0–100 and repaints, so 150 is stored as 100 and -5 as 0.
		/// </summary>
		public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(Color.FromArgb(12, 43, 59));
			// The filled width uses integer math, so a 250-pixel bar at 37 fills 250*37/100 = 92
			// pixels.
			if (value > 0 && Width > 0 && Height > 0)
			{
				using (var brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(21, 159, 220), Color.FromArgb(189, 247, 255), 0f))
					e.Graphics.FillRectangle(brush, 0, 0, Width * value / 100, Height);
			}
		}
	}

	internal static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			bool created;
			// "Local\\" scopes the name to the current session. created is false when another
			// process in that session already owns the mutex. The using block keeps the mutex held
			// until Application.Run returns.
			using (var mutex = new Mutex(true, "Local\\MivaBexPlayerLauncher", out created))
			{
				if (!created)
				{
					MessageBox.Show("ObteTra is already open.");
					return;
				}
				Application.Run(new Launcher());
			}
		}
	}
}
