// Stand-in for Microsoft.Web.WebView2 (Core and WinForms) and Edge's WebView2 runtime, which these
// machines lack. It is not a browser: it downloads a page, shows its text without tags and each
// <a href> as a link, and raises the events that Client.cs handles.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        // The stand-in is the runtime here, so its version is this assembly's.
        public static string GetAvailableBrowserVersionString() {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            // A null userDataFolder throws here, unlike WebView2, which falls back to a default
            // folder; browserExecutableFolder is ignored.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        /// <summary>
        /// These settings all start false and change nothing in this stub, whereas in WebView2 dev
        /// tools and the status bar are on by default and each setting takes effect.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2 {
        private static readonly Regex Anchor = new Regex(@"<a\s([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly Control view;
        internal string Source;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal CoreWebView2(Control view) { this.view = view; }

        public async void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            string html = null;
            try {
                using (var client = new WebClient { Encoding = Encoding.UTF8 }) html = await client.DownloadStringTaskAsync(uri);
                Show(new Uri(uri), html);
            } catch (Exception) { html = null; }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = html != null });
        }

        // Shows the page's text without tags, then each link as a LinkLabel; a click resolves the href
        // against the page's address, and target="_blank" asks for a new window instead.
        private void Show(Uri page, string html) {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            string text = Regex.Replace(Anchor.Replace(html, ""), "<[^>]*>", "");
            panel.Controls.Add(new Label { AutoSize = true, Text = WebUtility.HtmlDecode(Regex.Replace(text, @"\s*\n\s*", "\n").Trim()) });
            foreach (Match match in Anchor.Matches(html)) {
                string href = Regex.Match(match.Groups[1].Value, "href=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                bool blank = Regex.IsMatch(match.Groups[1].Value, "target=\"_blank\"", RegexOptions.IgnoreCase);
                var link = new LinkLabel { AutoSize = true, Text = WebUtility.HtmlDecode(Regex.Replace(match.Groups[2].Value, "<[^>]*>", "").Trim()) };
                link.LinkClicked += (s, e) => {
                    string target = new Uri(page, WebUtility.HtmlDecode(href)).AbsoluteUri;
                    if (blank) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target });
                    else Navigate(target);
                };
                panel.Controls.Add(link);
            }
            while (view.Controls.Count > 0) view.Controls[0].Dispose();
            view.Controls.Add(panel);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored, and each call replaces CoreWebView2 with a new
        /// instance.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        public void Reload() { CoreWebView2.Navigate(CoreWebView2.Source); }
    }
}
