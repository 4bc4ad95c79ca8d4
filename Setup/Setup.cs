/*
 * A Windows Forms installer that unpacks a zip embedded in its own assembly into a per-user
 * folder, makes sure the WebView2 runtime is present, runs the extracted client's self-test and
 * then creates shortcuts. Main picks a mode from the arguments, and the form's button calls
 * Install. Install runs each blocking step on a worker thread, while Stage updates the status
 * label on the UI thread and appends to a timestamped log. The installing flag blocks re-entry and
 * closing during a run, and complete turns the button into a launcher. In test mode all paths live
 * under the given folder and the window runs unattended.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

internal class Setup : Form
{
readonly string target;
readonly string logPath;
readonly bool testing;
/// <summary>
/// Starts as failure and becomes 0 only at the end of a successful Install; Main turns it into the
/// exit code in test mode.
/// </summary>
internal int result = 1;
Button install = new Button();
Label detail = new Label();
ProgressBar progress = new ProgressBar();
/// <summary>
/// Set only after a full success; it makes the next button click launch the client instead of
/// reinstalling.
/// </summary>
bool complete;
/// <summary>
/// True for the whole of an Install run; it guards against re-entry and blocks FormClosing.
/// </summary>
bool installing;
Setup(string testFolder)
{
testing = testFolder != null;
// In test mode the given folder is made absolute; otherwise the client goes under
// LocalApplicationData\Programs.
target = testing ? Path.GetFullPath(testFolder) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Dradavo");
// The second-resolution timestamp gives each installer run its own log file; in test mode the log
// sits inside target.
logPath = Path.Combine(testing ? target : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dradavo", "InstallerLogs"), "install-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
Text = "安装美个发门店端";
ClientSize = new Size(510, 408);
StartPosition = FormStartPosition.CenterScreen;
FormBorderStyle = FormBorderStyle.FixedDialog;
MaximizeBox = false;
BackColor = Color.FromArgb(250, 247, 243);
Font = new Font("Microsoft YaHei", 10);
// Both images come from embedded resources, and the logo is copied into a new Bitmap so it no
// longer depends on the stream that is disposed here.
using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.ico")) Icon = new Icon(icon);
using (Stream mark = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png"))
using (Image image = Image.FromStream(mark))
Controls.Add(new PictureBox { Location = new Point(26, 25), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom, Image = new Bitmap(image) });
Controls.Add(new Label { Text = "pritania · 电脑客户端", Location = new Point(110, 30), AutoSize = true, Font = new Font(Font.FontFamily, 18, FontStyle.Bold) });
Controls.Add(new Label { Text = "会员、预约、收银和门店管理", Location = new Point(112, 69), AutoSize = true });
Controls.Add(new Label { Text = "独立桌面程序，无需打开浏览器。\n安装程序会检查并补齐 WebView2 运行组件。\n门店业务需联网使用，安装在当前用户目录。", Location = new Point(28, 116), Size = new Size(460, 82) });
install.Text = "安装并创建桌面快捷方式";
install.Location = new Point(28, 210);
install.Size = new Size(450, 48);
install.BackColor = Color.FromArgb(255, 138, 0);
install.FlatStyle = FlatStyle.Flat;
// Once installed, a click starts the client from target and closes the form; a launch failure goes
// to Report and the form stays open.
install.Click += async (a, b) => {
if (complete) {
try { Process.Start(new ProcessStartInfo(Path.Combine(target, "Dradavo.exe")) { WorkingDirectory = target, UseShellExecute = true }); Close(); } catch (Exception e) { Report(e); }
return;
}
await Install();
};
Controls.Add(install);
progress.Location = new Point(28, 270);
progress.Size = new Size(450, 12);
progress.Style = ProgressBarStyle.Marquee;
progress.Visible = false;
Controls.Add(progress);
detail.Location = new Point(28, 292);
detail.Size = new Size(450, 55);
detail.Text = "store.example  ·  版本 1.2.1  ·  Windows 10 / 11（64 位）";
Controls.Add(detail);
LinkLabel log = new LinkLabel { Text = "查看安装日志", Location = new Point(28, 359), AutoSize = true };
log.LinkClicked += (a, b) => {
try {
// Notepad opens only when a log exists, which happens after the first Log call.
if (File.Exists(logPath)) Process.Start(new ProcessStartInfo("notepad.exe", "\"" + logPath + "\"") { UseShellExecute = true });
else MessageBox.Show(this, "点击安装后会生成日志。", "美个发安装");
} catch (Exception e) { MessageBox.Show(this, e.Message, "美个发安装"); }
};
Controls.Add(log);
// Closing is cancelled while installing so extraction and child processes are not abandoned
// midway.
FormClosing += (a, b) => { if (installing) b.Cancel = true; };
// The window is invisible and installs as soon as it is shown, then saves a screenshot of its
// final state into target and closes.
if (testing) {
ShowInTaskbar = false;
Opacity = 0;
Shown += async (a, b) => {
await Install();
using (Bitmap shot = new Bitmap(Width, Height)) {
DrawToBitmap(shot, new Rectangle(0, 0, Width, Height));
shot.Save(Path.Combine(target, "installer-result.png"));
}
Close();
};
}
}
void Log(string message)
{
// Every exception is swallowed, so a failed log write never interrupts the install.
try { Directory.CreateDirectory(Path.GetDirectoryName(logPath)); File.AppendAllText(logPath, DateTime.Now.ToString("s") + " " + message + Environment.NewLine); } catch { }
}
void Stage(string message) { detail.Text = message; Log(message); }
void Report(Exception e)
{
Log(e.ToString());
detail.Text = "安装未完成，可查看日志后重试。";
// The dialog is skipped in test mode so unattended runs never block.
if (!testing) MessageBox.Show(this, e.Message + "\n\n点击底部「查看安装日志」可查看详细原因。", "美个发安装", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
}
/// <summary>
/// Runs on a worker thread, and File.Create overwrites existing files. An entry such as "../x.dll"
/// resolves outside root and throws, stopping extraction, while files already written stay in
/// place.
/// </summary>
static void Extract(string folder)
{
Directory.CreateDirectory(folder);
using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
foreach (ZipArchiveEntry entry in archive.Entries) {
// The root ends with a separator so a sibling folder sharing the prefix, such as "Dradavo2", fails
// the StartsWith check below.
string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
string destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("安装文件路径无效");
// Entries with an empty Name, such as "assets/", are folders; they are still path-checked before
// being skipped.
if (entry.Name.Length == 0) continue;
Directory.CreateDirectory(Path.GetDirectoryName(destination));
using (Stream input = entry.Open()) using (FileStream output = File.Create(destination)) input.CopyTo(output);
}
}
}
void Shortcut(string folder)
{
Directory.CreateDirectory(folder);
// Uses the WScript.Shell COM object through late binding; any failure propagates to Install, which
// handles each folder separately.
Type shellType = Type.GetTypeFromProgID("WScript.Shell");
object shell = Activator.CreateInstance(shellType);
object item = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(folder, "美个发门店端.lnk") });
Type itemType = item.GetType();
itemType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, item, new object[] { Path.Combine(target, "Dradavo.exe") });
itemType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, item, new object[] { Path.Combine(target, "dradavo.ico") });
itemType.InvokeMember("Save", BindingFlags.InvokeMethod, null, item, null);
}
/// <summary>
/// Timeouts are in milliseconds. On expiry the process is killed, with kill errors ignored, and an
/// IOException aborts Install.
/// </summary>
int Run(string file, string args, int timeout)
{
Log("运行 " + Path.GetFileName(file) + " " + args);
using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = target })) {
if (!p.WaitForExit(timeout)) {
try { p.Kill(); } catch { }
throw new IOException("运行组件处理超时。请检查网络；也可先安装 Microsoft WebView2 运行组件后重试。");
}
Log("退出码 " + p.ExitCode);
return p.ExitCode;
}
}
async System.Threading.Tasks.Task Install()
{
// A second call while one is running returns at once.
if (installing) return;
installing = true;
install.Enabled = false;
install.Text = "正在安装，请稍候…";
progress.Visible = true;
try {
// Installing stops if the client is running from target. Processes whose MainModule cannot be read
// raise Win32Exception and are skipped.
foreach (Process process in Process.GetProcessesByName("Dradavo")) {
try { if (string.Equals(process.MainModule.FileName, Path.Combine(target, "Dradavo.exe"), StringComparison.OrdinalIgnoreCase)) throw new IOException("请先关闭正在运行的美个发，再重新安装。"); }
catch (System.ComponentModel.Win32Exception) { }
}
Stage("第 1 / 4 步：正在解压安装文件…");
await System.Threading.Tasks.Task.Run(() => Extract(target));
Stage("第 2 / 4 步：正在检查运行组件…");
int runtime = await System.Threading.Tasks.Task.Run(() => Run(Path.Combine(target, "Dradavo.exe"), "--runtime-check", 20000));
// A nonzero check runs the WebView2 setup and then checks again; the setup's own exit code only
// appears in the error message.
if (runtime != 0) {
Stage("第 2 / 4 步：正在联网安装 Microsoft WebView2，最多等待 3 分钟…");
int repair = await System.Threading.Tasks.Task.Run(() => Run(Path.Combine(target, "MicrosoftEdgeWebview2Setup.exe"), "/silent /install", 180000));
int check = await System.Threading.Tasks.Task.Run(() => Run(Path.Combine(target, "Dradavo.exe"), "--runtime-check", 20000));
if (check != 0) throw new IOException("Microsoft WebView2 未安装成功（返回码 " + repair + "）。请检查网络，或安装该运行组件后重试。");
}
Stage("第 3 / 4 步：正在验证客户端能否启动…");
int selfTest = await System.Threading.Tasks.Task.Run(() => Run(Path.Combine(target, "Dradavo.exe"), "--self-test", 45000));
if (selfTest != 0) throw new IOException("运行组件已找到，但客户端启动验证未通过。请查看安装日志并联系平台管理员。");
Stage("第 4 / 4 步：正在创建快捷方式…");
// Shortcut failures are not fatal; every folder is tried, and any failure replaces the success
// message with this warning.
string shortcutWarning = "";
string[] folders = testing ? new string[] { Path.Combine(target, "test-desktop"), Path.Combine(target, "test-start-menu") }
: new string[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
foreach (string folder in folders) {
try { Shortcut(folder); }
catch (Exception e) { shortcutWarning = "快捷方式未创建，可从安装目录打开 Dradavo.exe。"; Log("快捷方式：" + e.ToString()); }
}
complete = true;
result = 0;
install.Text = "安装完成，打开美个发";
Stage(shortcutWarning == "" ? "安装成功！已创建桌面快捷方式，可使用门店账号登录。" : shortcutWarning);
} catch (Exception e) {
Report(e);
install.Text = "重试安装";
} finally {
// Runs after success and failure alike; after a failure complete stays false, so the next click
// reinstalls.
installing = false;
progress.Visible = false;
install.Enabled = true;
}
}
[STAThread]
static int Main(string[] args)
{
// Extracts without any UI; exceptions here are not caught.
if (args.Length == 2 && args[0] == "--verify-extract") { Extract(Path.GetFullPath(args[1])); return 0; }
// Waits up to 30 s for the given process and returns 3 on timeout. A process that is already gone
// raises ArgumentException, which is ignored, and startup then continues into the normal UI.
if (args.Length == 2 && args[0] == "--wait-pid") {
try { Process p = Process.GetProcessById(int.Parse(args[1])); if (!p.WaitForExit(30000)) return 3; }
catch (ArgumentException) { }
}
string testFolder = args.Length == 2 && args[0] == "--self-test-install" ? args[1] : null;
try {
Application.EnableVisualStyles();
Application.SetCompatibleTextRenderingDefault(false);
Setup form = new Setup(testFolder);
Application.Run(form);
// Outside test mode the exit code is always 0; only a failed test run returns 2.
return form.result == 0 || testFolder == null ? 0 : 2;
} catch (Exception e) {
// In test mode startup errors go to startup-error.txt instead of a dialog.
if (testFolder != null) {
Directory.CreateDirectory(testFolder);
File.WriteAllText(Path.Combine(testFolder, "startup-error.txt"), e.ToString());
} else {
MessageBox.Show("安装程序无法启动：" + e.Message, "美个发安装");
}
return 2;
}
}
}
