// Stand-in for the WebView2 renderer's core (Microsoft.Web.WebView2.Core): Edge does not run under Mono.
// Only the members the launcher calls, plus two for the page's side (PostMessageFromPage,
// RequestFromPage). No page script runs: a navigation raises NavigationStarting (Cancel stops it), an
// address under a registered filter raises WebResourceRequested (honouring GetDeferral) and the
// response decides NavigationCompleted.IsSuccess; other addresses load nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebResourceRequestSourceKinds { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, ConnectionAborted, ConnectionReset }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public string BrowserVersionString { get { return "stand-in"; } }

        /// <summary>
        /// All three arguments are ignored and no runtime is looked for, whereas WebView2 uses the
        /// folders and options and throws when it finds no runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        public void Complete() { Done.TrySetResult(true); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs { public CoreWebView2ServerCertificateErrorAction Action { get; set; } }
    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs { public bool Cancel { get; set; } }

    public class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
        public string SuggestedFileName { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Every setting here starts false except IsWebMessageEnabled, and that is the only one the
        /// stub reads. In WebView2, dev tools, default context menus, host objects, the status bar
        /// and general autofill start enabled, and each setting changes what the browser does.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly List<string> filters = new List<string>();
        private readonly List<string> history = new List<string>();
        private readonly Action<string> show;

        internal CoreWebView2(CoreWebView2Environment environment, Action<string> show)
        {
            Environment = environment;
            this.show = show;
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        /// <summary>The body of the page now shown, for the page's side.</summary>
        public string Document { get; private set; }
        /// <summary>Every message the host posted to the page, oldest first.</summary>
        public List<string> PostedMessages { get; } = new List<string>();
        public bool CanGoBack { get { return history.Count > 1; } }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filters.Add(uri); }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds kinds) { filters.Add(uri); }

        public void Navigate(string uri) { NavigateAsync(uri, true); }

        public void NavigateToString(string html)
        {
            Source = "about:blank";
            Document = html;
            show("about:blank");
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
        }

        public void Reload() { NavigateAsync(Source, false); }

        public void GoBack()
        {
            if (!CanGoBack) return;
            history.RemoveAt(history.Count - 1);
            NavigateAsync(history[history.Count - 1], false);
        }

        /// <summary>
        /// The script is not run, and the result is the text "null" for every script, whereas
        /// WebView2 gives the script's result serialized as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) { return Task.FromResult("null"); }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            PostedMessages.Add(webMessageAsJson);
            show(webMessageAsJson);
        }

        /// <summary>The page's side: what chrome.webview.postMessage would send from the page now shown.</summary>
        public void PostMessageFromPage(string message)
        {
            if (Settings.IsWebMessageEnabled) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, Message = message });
        }

        /// <summary>The page's side: a GET the page makes, relative to its own address.</summary>
        public Task<CoreWebView2WebResourceResponse> RequestFromPage(string address)
        {
            return Request(new Uri(new Uri(Source), address).AbsoluteUri);
        }

        private async void NavigateAsync(string uri, bool record)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = false };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            Document = null;
            if (record) history.Add(uri);
            show(uri);
            await Task.Yield();
            var response = await Request(uri);
            bool success = response != null && response.StatusCode >= 200 && response.StatusCode < 300;
            Document = success && response.Content != null ? new StreamReader(response.Content).ReadToEnd() : null;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = success ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect });
        }

        private async Task<CoreWebView2WebResourceResponse> Request(string uri)
        {
            // Only a lone "*" or trailing asterisks act as a wildcard here, and a trailing one is
            // matched as a case-insensitive prefix of the address. WebView2 filters accept "*"
            // anywhere in the pattern.
            if (!filters.Any(filter => filter == "*" || uri.StartsWith(filter.TrimEnd('*'), StringComparison.OrdinalIgnoreCase))) return null;
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri, Method = "GET" } };
            WebResourceRequested?.Invoke(this, args);
            if (args.Deferral != null) await args.Deferral.Done.Task;
            return args.Response;
        }
    }
}
