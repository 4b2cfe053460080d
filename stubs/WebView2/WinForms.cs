// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): Edge does not run under
// Mono. It shows the address it holds and every message the launcher posts to the page; a line typed in
// its box and sent with Enter is posted as the page's own message.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly ListBox shown = new ListBox { IntegralHeight = false, HorizontalScrollbar = true, BackColor = System.Drawing.Color.White, ForeColor = System.Drawing.Color.Black, Dock = DockStyle.Fill };
        private readonly TextBox pageInput = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(shown);
            Controls.Add(pageInput);
            pageInput.KeyDown += (sender, args) =>
            {
                if (args.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                CoreWebView2.PostMessageFromPage(pageInput.Text);
                pageInput.Clear();
            };
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return CoreWebView2 == null || CoreWebView2.Source == "about:blank" ? null : new Uri(CoreWebView2.Source); }
            set { EnsureCoreWebView2Async(); CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment(), text => shown.TopIndex = shown.Items.Add(text));
                CoreWebView2.WebMessageReceived += (sender, args) => WebMessageReceived?.Invoke(this, args);
            }
            return Task.FromResult(true);
        }

        public void Reload() { if (CoreWebView2 != null) CoreWebView2.Reload(); }
    }
}
