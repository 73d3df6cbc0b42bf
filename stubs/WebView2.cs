// Stand-in for the WebView2 control and its Edge runtime, which do not exist on Linux or under Mono.
// It loads pages with a real HTTP(S) GET and shows the current document as plain text; it renders
// nothing and runs no script.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox document = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
        private Uri source;

        public WebView2() => Controls.Add(document);

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => source;
            set { source = value; Reload(); }
        }

        // As with the real control, the browser is ready once the control's window exists.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return ready.Task;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ready.TrySetResult(true);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Sized here, not docked: Mono's TextBox keeps its first height when docked.
            document.Size = ClientSize;
        }

        public void Reload()
        {
            if (source != null) CoreWebView2?.Load(source);
        }

        internal void Show(string text, Uri address = null)
        {
            document.Text = text;
            source = address ?? source;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly WinForms.WebView2 control;

        internal CoreWebView2(WinForms.WebView2 control) => this.control = control;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // The scripts given to ExecuteScriptAsync, which are kept, not run.
        public List<string> ExecutedScripts { get; } = new List<string>();

        internal void Load(Uri uri) => Task.Run(() =>
        {
            string page = null;
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 }) page = client.DownloadString(uri);
            }
            catch (Exception) { }
            OnUi(() =>
            {
                if (page != null) control.Show(page);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(page != null));
            });
        });

        public void NavigateToString(string htmlContent)
        {
            // As with the real control, a document given as a string has the address about:blank.
            control.Show(htmlContent, new Uri("about:blank"));
            OnUi(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true)));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            return Task.FromResult("null");
        }

        // Plays the page's side, since no page script runs here: posts a message as the page's
        // window.chrome.webview.postMessage would.
        public void PostWebMessageFromPage(string message) =>
            OnUi(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)));

        private void OnUi(Action action) => control.BeginInvoke(action);
    }

    public class CoreWebView2Environment { }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) => this.message = message;

        public string TryGetWebMessageAsString() => message;
    }
}
