/*
 * Hosts one web admin site in a WebView2 window that only loads https pages on a single host, and
 * checks a JSON release manifest for a newer Windows installer, which it downloads, verifies by
 * size and SHA-256, launches and then closes for. Main chooses the mode from the first argument: a
 * runtime probe, a hidden self-test window, or the normal window. Initialize runs when the form is
 * first shown; it creates the WebView2 environment before attaching navigation handlers and then
 * starts one silent update check. The checking, testing and result fields are shared by the button
 * handlers, Initialize, CheckUpdate and Main's exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class Client : Form {
    private const string Home = "https://salonhub.example/admin";
    internal const string VersionName = "1.2.1";
    /// <summary>
    /// Every request made through this client times out after 15000 ms and does not follow HTTP
    /// redirects, for both the manifest and the installer download.
    /// </summary>
    private class TimedClient : WebClient {
        protected override WebRequest GetWebRequest(Uri uri) {
            WebRequest request = base.GetWebRequest(uri);
            request.Timeout = 15000;
            var http = request as HttpWebRequest;
            if (http != null) http.AllowAutoRedirect = false;
            return request;
        }
    }
    private WebView2 web = new WebView2();
    private ToolStripStatusLabel status = new ToolStripStatusLabel("正在连接门店…");
    /// <summary>
    /// Set for the whole of a CheckUpdate run and cleared in its finally block, so the toolbar
    /// button and the startup check never overlap.
    /// </summary>
    private bool checking;
    private bool testing;
    /// <summary>
    /// Exit code in self-test mode: it starts at 1, so a test closed by the 30-second timer before
    /// Initialize finishes reports 1, while Initialize sets 0 on success and 2 on failure.
    /// </summary>
    private int result = 1;

    private Client(bool test) {
        testing = test;
        Text = "云剪 · 门店端";
        Width = 1280;
        Height = 850;
        MinimumSize = new System.Drawing.Size(900, 620);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dradavo.ico"));
        var bar = new ToolStrip();
        bar.GripStyle = ToolStripGripStyle.Hidden;
        bar.Padding = new System.Windows.Forms.Padding(8, 5, 8, 5);
        bar.BackColor = System.Drawing.Color.FromArgb(250, 247, 243);
        bar.Items.Add("门店首页", null, (s, e) => {
            if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(Home);
        });
        bar.Items.Add("刷新", null, (s, e) => {
            if (web.CoreWebView2 != null) web.Reload();
        });
        bar.Items.Add("检查更新", null, async (s, e) => await CheckUpdate(true));
        var strip = new StatusStrip();
        strip.Items.Add(status);
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        Controls.Add(bar);
        Controls.Add(strip);
        Shown += async (s, e) => await Initialize();
        // A self-test window is invisible and has a timer as a backstop; the timer stops itself
        // before closing so it fires only once.
        if (test) {
            ShowInTaskbar = false;
            Opacity = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 30000 };
            timer.Tick += (s, e) => { timer.Stop(); Close(); };
            timer.Start();
        }
    }

    private async Task Initialize() {
        try {
            // Self-test uses a profile folder beside the executable, keeping it apart from the
            // user's saved WebView2 profile.
            string profile = testing
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-profile")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dradavo", "WebViewProfile");
            var environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await web.EnsureCoreWebView2Async(environment);
            // In self-test mode, success only means the WebView2 environment and control were
            // created; no page is loaded.
            if (testing) {
                result = 0;
                Close();
                return;
            }
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            web.CoreWebView2.NavigationStarting += (s, e) => {
                Uri uri;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "salonhub.example") {
                    e.Cancel = true;
                    status.Text = "此链接不属于云剪门店系统";
                } else status.Text = "正在加载…";
            };
            web.CoreWebView2.NavigationCompleted += (s, e) => {
                status.Text = e.IsSuccess ? "云剪 · 已连接" : "连接未完成，请检查网络后点击刷新";
            };
            // Popups never open a new window: allowed URIs load in the same view and any other URI
            // only shows a message.
            web.CoreWebView2.NewWindowRequested += (s, e) => {
                e.Handled = true;
                Uri uri;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "salonhub.example") web.CoreWebView2.Navigate(e.Uri);
                else MessageBox.Show(this, "请在门店系统内继续操作。", "云剪");
            };
            web.CoreWebView2.Navigate(Home);
            // With manual false, the user hears nothing if the app is already up to date or if the
            // check fails before the update prompt.
            await CheckUpdate(false);
        } catch (Exception ex) {
            if (testing) {
                result = 2;
                Close();
                return;
            }
            status.Text = "运行组件加载失败";
            MessageBox.Show(this, "无法启动云剪，请重新运行安装程序修复运行组件。\n" + ex.Message, "云剪");
        }
    }

    private async Task CheckUpdate(bool manual) {
        if (checking) return;
        checking = true;
        bool prompted = false;
        try {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var client = new TimedClient()) {
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                string raw = await client.DownloadStringTaskAsync("https://salonhub.example/downloads/releases.json");
                // The manifest must be an array of objects; a missing key or a wrong type throws
                // and ends up in the catch block.
                var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>[]>(raw);
                foreach (var item in manifest) {
                    // Version compares each part as a number, so 1.2.10 counts as newer than
                    // 1.2.1; a malformed version string throws. Only the first matching entry is
                    // acted on, because every path past this check returns or throws.
                    if ((string)item["platform"] != "windows" || new Version((string)item["version"]) <= new Version(VersionName)) continue;
                    string file = (string)item["file"], sha = (string)item["sha256"];
                    long bytes = Convert.ToInt64(item["bytes"]);
                    // The file name pattern allows no path separators, the hash must be 64
                    // lowercase hex characters, and the size must be between 1 byte and 209715200
                    // bytes (200 MiB).
                    if (!Regex.IsMatch(file, @"^dradavo-windows-[0-9.]+\.exe$") || !Regex.IsMatch(sha, "^[0-9a-f]{64}$") || bytes < 1 || bytes > 209715200) throw new IOException("更新信息不完整");
                    if (MessageBox.Show(this, "发现云剪新版本 " + item["version"] + "，是否下载安装？安装前将关闭此窗口，账号数据会保留。", "云剪更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
                    // Once the user has accepted, any later failure shows a message even during
                    // the automatic check.
                    prompted = true;
                    status.Text = "正在下载更新…";
                    // A new GUID folder for each download keeps one attempt from overwriting the
                    // file of another.
                    string folder = Path.Combine(Path.GetTempPath(), "DradavoUpdate", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(folder);
                    string installer = Path.Combine(folder, file);
                    await client.DownloadFileTaskAsync("https://salonhub.example/downloads/" + file, installer);
                    using (var digest = SHA256.Create())
                    using (var stream = File.OpenRead(installer))
                        if (stream.Length != bytes || BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != sha) throw new IOException("下载文件校验失败");
                    // The installer is given this process id, then the window closes so the
                    // installer can wait for the process to exit.
                    Process.Start(new ProcessStartInfo(installer, "--wait-pid " + Process.GetCurrentProcess().Id) { UseShellExecute = true });
                    Close();
                    return;
                }
                if (manual) MessageBox.Show(this, "当前已是最新版本 " + VersionName, "云剪更新");
            }
        } catch (Exception) {
            if (manual || prompted) MessageBox.Show(this, "更新未完成，请检查网络后重试。当前版本仍可继续使用。", "云剪更新");
        } finally { checking = false; }
    }

    [STAThread]
    private static int Main(string[] args) {
        // Runtime probe: returns 0 if a WebView2 runtime version is reported and 2 if the string
        // is empty or the call throws, without opening any window.
        if (args.Length > 0 && args[0] == "--runtime-check") {
            try {
                return String.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()) ? 2 : 0;
            } catch { return 2; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = new Client(args.Length > 0 && args[0] == "--self-test");
        Application.Run(form);
        // Only self-test mode returns a code other than 0.
        return form.testing ? form.result : 0;
    }
}
