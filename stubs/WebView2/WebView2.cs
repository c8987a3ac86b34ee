/*
 * Stand-in for the WebView2 runtime, which does not exist on Linux/Mono: only the members that
 * RadarWindow uses. The control fetches each page over HTTP with the configured user agent and
 * shows its text as labels and its links as LinkLabels. Every navigation raises NavigationStarting
 * first, a link with target="_blank" raises NewWindowRequested, and a reply sent as an attachment
 * raises DownloadStarting, so the host's own handlers decide what happens, as with the real control.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Unlike the real CreateAsync, which throws WebView2RuntimeNotFoundException when no
        /// runtime is installed and picks a default folder for a null userDataFolder, this stub
        /// never throws that exception, ignores browserExecutableFolder and options, and hands
        /// userDataFolder straight to Directory.CreateDirectory, which throws on null.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2Stub";
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated) { Uri = uri; IsUserInitiated = isUserInitiated; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false });
        private readonly WinForms.WebView2 view;
        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        internal string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal async void Navigate(string address, bool isUserInitiated)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(address, isUserInitiated);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { return; }
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, address);
                request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                using (HttpResponseMessage response = await Http.SendAsync(request))
                {
                    var disposition = response.Content.Headers.ContentDisposition;
                    if (disposition != null && disposition.DispositionType == "attachment")
                    {
                        CoreWebView2DownloadStartingEventArgs download = new CoreWebView2DownloadStartingEventArgs();
                        DownloadStarting?.Invoke(this, download);
                        if (download.Cancel) { return; }
                        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                        Directory.CreateDirectory(folder);
                        File.WriteAllBytes(Path.Combine(folder, Path.GetFileName((disposition.FileName ?? "descarga").Trim('"'))),
                            await response.Content.ReadAsByteArrayAsync());
                        return;
                    }
                    Source = address;
                    view.Render(new Uri(address), await response.Content.ReadAsStringAsync());
                }
            }
            catch (HttpRequestException error)
            {
                Source = address;
                view.Render(new Uri(address), WebUtility.HtmlEncode(error.Message));
            }
        }

        internal void OpenWindow(string address)
        {
            // The real control opens a popup window when the handlers leave Handled false and set
            // no new window; this stub does nothing after raising the event.
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(address));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : FlowLayoutPanel
    {
        private static readonly Regex Hidden = new Regex("<(head|script|style)\\b.*?</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Anchors = new Regex("<a\\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Block = new Regex("<(br|/p|/h\\d|/li|/tr|/div)\\b[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public WebView2()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            Padding = new Padding(24);
            ForeColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
            // Setting Source before EnsureCoreWebView2Async throws NullReferenceException here,
            // whereas the real control starts its initialization by itself.
            set { CoreWebView2.Navigate(value.AbsoluteUri, false); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored, unlike in the real control.
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(true);
        }

        internal void Render(Uri page, string html)
        {
            SuspendLayout();
            while (Controls.Count > 0) { Controls[0].Dispose(); }
            html = Hidden.Replace(html, "");
            int at = 0;
            foreach (Match anchor in Anchors.Matches(html))
            {
                AddText(html.Substring(at, anchor.Index - at));
                AddLink(page, anchor);
                at = anchor.Index + anchor.Length;
            }
            AddText(html.Substring(at));
            ResumeLayout();
        }

        private static string Plain(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(Tags.Replace(html, " "), "[ \\t\\r]+", " "));
        }

        private void AddText(string html)
        {
            foreach (string line in Plain(Block.Replace(html, "\n")).Split('\n'))
                if (line.Trim().Length > 0)
                    Controls.Add(new Label { Text = line.Trim(), AutoSize = true, MaximumSize = new Size(1000, 0) });
        }

        private void AddLink(Uri page, Match anchor)
        {
            string href = Attribute(anchor, "href"), target = Attribute(anchor, "target");
            string address = new Uri(page, href).AbsoluteUri;
            LinkLabel link = new LinkLabel { Text = Plain(anchor.Groups[2].Value).Trim(), AutoSize = true, LinkColor = Color.FromArgb(113, 237, 250) };
            link.LinkClicked += delegate
            {
                if (target == "_blank") { CoreWebView2.OpenWindow(address); }
                else { CoreWebView2.Navigate(address, true); }
            };
            Controls.Add(link);
        }

        private static string Attribute(Match anchor, string name)
        {
            Match value = Regex.Match(anchor.Groups[1].Value, "\\b" + name + "\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(value.Groups[1].Value);
        }
    }
}
