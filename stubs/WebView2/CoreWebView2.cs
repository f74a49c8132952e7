/*
 * Stand-in for WebView2 (the Edge browser runtime, Windows only): the browser core behind the
 * WebView2 control. It has no network and no renderer. It loads only files of a folder mapped to
 * a virtual host name; any other address completes with IsSuccess false. Each loaded document
 * gets a fresh Jint engine with window, document.title, document.getElementById(id).innerHTML,
 * window.chrome.webview.postMessage and window.open, and runs the document-created scripts and
 * then the page's inline scripts. Navigation events are raised on the UI thread after Navigate
 * returns; a navigation overtaken by a later one completes with IsSuccess false and
 * WebErrorStatus OperationCanceled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jint;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow }

    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2Settings
    {
        public bool IsScriptEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2StandIn/1.0";
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }

        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 owner;
        private readonly Dictionary<string, string> hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> documentCreatedScripts = new List<string>();
        private readonly List<string> history = new List<string>();
        private int historyIndex = -1;
        private int navigationCount;
        private Engine engine = new Engine();

        internal CoreWebView2(WinForms.WebView2 owner) { this.owner = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool CanGoBack => historyIndex > 0;
        public bool CanGoForward => historyIndex < history.Count - 1;
        internal PageDocument Document { get; private set; } = new PageDocument("");
        internal bool LoadFailed { get; private set; }

        public event EventHandler NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hostFolders[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentCreatedScripts.Add(javaScript);
            return Task.FromResult(documentCreatedScripts.Count.ToString());
        }

        public void Navigate(string uri)
        {
            // A new navigation drops the entries that Forward would have gone to.
            history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            history.Add(uri);
            Load(history[++historyIndex]);
        }

        public void GoBack() { if (CanGoBack) Load(history[--historyIndex]); }

        public void GoForward() { if (CanGoForward) Load(history[++historyIndex]); }

        public void Reload() { if (historyIndex >= 0) Load(history[historyIndex]); }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            try
            {
                var json = engine.Json.Stringify(engine.Json, new[] { engine.Execute(javaScript).GetCompletionValue() });
                return Task.FromResult(json.IsUndefined() ? "null" : json.AsString());
            }
            // As in WebView2, a script that throws gives null.
            catch (Exception) { return Task.FromResult("null"); }
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var bitmap = new Bitmap(owner.Width, owner.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap)) owner.Render(graphics);
                bitmap.Save(imageStream, ImageFormat.Png);
            }
            return Task.CompletedTask;
        }

        private void Load(string uri)
        {
            int navigation = ++navigationCount;
            Post(() =>
            {
                NavigationStarting?.Invoke(this, EventArgs.Empty);
                Post(() =>
                {
                    if (navigation != navigationCount)
                    {
                        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                        return;
                    }
                    string path = MappedFile(uri);
                    LoadFailed = path == null || !File.Exists(path);
                    Source = uri;
                    RunDocument(LoadFailed ? "" : File.ReadAllText(path));
                    owner.Invalidate();
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(!LoadFailed, CoreWebView2WebErrorStatus.Unknown));
                });
            });
        }

        private string MappedFile(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps ||
                !hostFolders.TryGetValue(address.Host, out var folder)) return null;
            return Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
        }

        private void RunDocument(string html)
        {
            Document = new PageDocument(html);
            engine = new Engine();
            engine.SetValue("window", engine.Global);
            engine.SetValue("document", Document);
            engine.SetValue("chrome", new PageChrome(this));
            engine.SetValue("open", new Action<string>(url =>
                Post(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(url)))));
            foreach (string script in documentCreatedScripts.Concat(Document.InlineScripts))
            {
                try { engine.Execute(script); }
                catch (Exception) { /* a script error does not stop the page */ }
            }
        }

        internal void PostWebMessage(string message)
        {
            Post(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)));
        }

        private void Post(Action action) => owner.BeginInvoke(action);
    }

    /// <summary>window.chrome as a page sees it: its webview.postMessage(text) reaches WebMessageReceived.</summary>
    internal sealed class PageChrome
    {
        internal PageChrome(CoreWebView2 core) { Webview = new PageWebView(core); }

        public PageWebView Webview { get; }
    }

    internal sealed class PageWebView
    {
        private readonly CoreWebView2 core;

        internal PageWebView(CoreWebView2 core) { this.core = core; }

        public void PostMessage(string message) => core.PostWebMessage(message);
    }

    /// <summary>The document a page's scripts see, read from its markup.</summary>
    internal sealed class PageDocument
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly string html;

        internal PageDocument(string html) { this.html = html; }

        public string Title => WebUtility.HtmlDecode(Regex.Match(html, "<title[^>]*>(.*?)</title>", Options).Groups[1].Value.Trim());

        internal IEnumerable<string> InlineScripts =>
            Regex.Matches(html, "<script[^>]*>(.*?)</script>", Options).Cast<Match>().Select(m => m.Groups[1].Value).ToList();

        /// <summary>The body's text without tags, scripts and styles, for painting.</summary>
        internal string Text
        {
            get
            {
                string body = Regex.Replace(html, "<(head|script|style)\\b[^>]*>.*?</\\1>", " ", Options);
                body = WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", "\n"));
                return string.Join("\n", body.Split('\n').Select(line => Regex.Replace(line, "\\s+", " ").Trim()).Where(line => line.Length > 0));
            }
        }

        /// <summary>The element whose id attribute is id, with the markup up to its matching end tag; null when there is none.</summary>
        public PageElement GetElementById(string id)
        {
            var start = Regex.Match(html, "<([a-z][\\w-]*)[^>]*\\sid\\s*=\\s*[\"']" + Regex.Escape(id) + "[\"'][^>]*>", Options);
            if (!start.Success) return null;
            int from = start.Index + start.Length, depth = 1;
            for (var tag = Regex.Match(html.Substring(from), "<(/?)" + start.Groups[1].Value + "\\b[^>]*>", Options); tag.Success; tag = tag.NextMatch())
            {
                depth += tag.Groups[1].Length == 0 ? 1 : -1;
                if (depth == 0) return new PageElement(html.Substring(from, tag.Index));
            }
            return new PageElement(html.Substring(from));
        }
    }

    internal sealed class PageElement
    {
        internal PageElement(string innerHtml) { InnerHTML = innerHtml; }

        public string InnerHTML { get; }
    }
}
