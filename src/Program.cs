/*
 * Runs a single-instance Windows tray launcher that starts a Node server on local port 7890, waits
 * for it to answer, then opens it in an Edge or Chrome app window, or in the default browser if
 * neither is found. Main holds a named mutex, so a second launch only opens a window onto the
 * server that is already running. KillPortPids frees the port by killing processes listening on
 * it, both before the server starts and during Cleanup. The static fields nodeProc, tray and
 * exiting link the startup path, the tray menu handlers and the exit path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CyriFen
{
    static class Program
    {
        /// <summary>
        /// Used in every URL built here and in the netstat sweep; WaitReady only succeeds once
        /// something answers HTTP on this port.
        /// </summary>
        const int PORT = 7890;
        static string BaseDir;
        /// <summary>
        /// Stays null if Process.Start threw or returned null; Cleanup kills it when it is still
        /// running.
        /// </summary>
        static Process nodeProc;
        static NotifyIcon tray;
        /// <summary>
        /// Set only by ExitApp, before Cleanup kills node, so the Exited handler skips its "service
        /// stopped" balloon on a deliberate exit.
        /// </summary>
        static bool exiting;

        /// <summary>
        /// These imports find top-level windows by exact title, close them or move them, and read
        /// the screen size used for centering.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int count);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
        const uint WM_CLOSE = 0x0010;

        static void Log(string msg) {
            // Exceptions are swallowed so logging never breaks the launcher; for example, if the
            // data folder is missing, AppendAllText throws and the line is dropped.
            try { File.AppendAllText(Path.Combine(BaseDir, "data", "launcher.log"), DateTime.Now.ToString("HH:mm:ss.fff ") + msg + "\r\n"); } catch {}
        }

        [STAThread]
        static void Main() {
            BaseDir = AppDomain.CurrentDomain.BaseDirectory;
            Log("---- launcher start ----");
            Application.ThreadException += (s, e) => {
                Log("ThreadException: " + (e.Exception?.ToString()));
                MessageBox.Show("启动器遇到错误：\n" + e.Exception.Message, "示例工程资料管理系统", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                Log("UnhandledException: " + (e.ExceptionObject?.ToString()));
                MessageBox.Show("启动器遇到错误：\n" + e.ExceptionObject?.ToString(), "示例工程资料管理系统", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            bool createdNew;
            // The mutex is requested with initial ownership, and the using block keeps it alive
            // until the message loop ends. Any launch during that time sees createdNew false.
            using (var mutex = new Mutex(true, "Belrito_FilesManager_Launcher", out createdNew)) {
                Log("mutex createdNew=" + createdNew);
                if (!createdNew) {
                    Log("second instance -> open system only");
                    // No server is started here; the window relies on the first instance's server
                    // on the same port.
                    OpenSystem();
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                CreateTray();
                Log("tray created");
                StartServer();
                Log("server started, waiting ready");

                // This blocks the UI thread for up to 25 s, before the message loop starts.
                bool ready = WaitReady(25000);
                if (ready) {
                    Log("ready -> open system");
                    OpenSystem();
                    tray.ShowBalloonTip(3000, "示例工程资料管理系统", "系统已启动，可在此图标右键退出系统。", ToolTipIcon.Info);
                } else {
                    Log("not ready in 25s");
                    tray.ShowBalloonTip(5000, "示例工程资料管理系统", "服务启动较慢或失败，请稍后点击托盘图标「打开系统」重试。", ToolTipIcon.Warning);
                }

                if (nodeProc != null) {
                    // The handler is attached only after the wait, and Exited is raised on a
                    // thread-pool thread rather than the UI thread.
                    nodeProc.EnableRaisingEvents = true;
                    nodeProc.Exited += (s, e) => {
                        Log("node exited unexpectedly");
                        if (exiting) return;
                        tray.ShowBalloonTip(5000, "示例工程资料管理系统", "本地服务已停止，请重新运行本程序。", ToolTipIcon.Warning);
                    };
                }

                Log("enter message loop");
                // No form is passed, so the loop runs until Application.Exit is called. In this
                // code that call comes only from the tray's exit item.
                Application.Run();
                Log("message loop ended");
                Cleanup();
            }
        }

        static void CreateTray() {
            tray = new NotifyIcon();
            tray.Icon = LoadIcon();
            tray.Text = "示例工程资料管理系统";
            tray.Visible = true;
            tray.DoubleClick += (s, e) => OpenSystem();
            var menu = new ContextMenu();
            menu.MenuItems.Add("打开系统", (s, e) => OpenSystem());
            menu.MenuItems.Add("-");
            menu.MenuItems.Add("退出", (s, e) => ExitApp());
            tray.ContextMenu = menu;
        }

        /// <summary>
        /// Converts public/logo.png to an icon through GetHicon. The generic application icon is
        /// returned when the file is absent or loading fails.
        /// </summary>
        static Icon LoadIcon() {
            try {
                string logo = Path.Combine(BaseDir, "public", "logo.png");
                if (File.Exists(logo)) {
                    using (var bmp = new Bitmap(logo)) return Icon.FromHandle(bmp.GetHicon());
                }
            } catch {}
            return SystemIcons.Application;
        }

        static void StartServer() {
            Log("sweep old instance");
            // Frees the port before launching, then waits 500 ms before starting node.
            KillPortPids(PORT);
            Thread.Sleep(500);
            string nodePath = Path.Combine(BaseDir, "runtime", "node.exe");
            // Falls back to a bare name, which is resolved through the PATH search.
            if (!File.Exists(nodePath)) nodePath = "node.exe";
            Log("nodePath=" + nodePath);
            try {
                nodeProc = Process.Start(new ProcessStartInfo {
                    FileName = nodePath,
                    Arguments = "server.js --no-open",
                    WorkingDirectory = BaseDir,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                Log("node PID=" + (nodeProc == null ? -1 : nodeProc.Id));
            } catch (Exception ex) {
                Log("start node failed: " + ex);
                // nodeProc stays null after a failure, and Main still goes on; WaitReady then
                // times out and shows the warning balloon.
                MessageBox.Show("无法启动本地服务：" + ex.Message + "\n\n请确认本程序所在文件夹完整（包含 runtime、server.js、public、data）。", "示例工程资料管理系统", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Polls GET / about every 300 ms plus the request time. GetResponse throws WebException
        /// for error statuses, and the catch treats that as not ready yet.
        /// </summary>
        static bool WaitReady(int timeoutMs) {
            // The deadline is in TickCount milliseconds; a 25000 ms timeout started at tick
            // 1,000,000 gives a deadline of 1,025,000.
            int deadline = Environment.TickCount + timeoutMs;
            while (Environment.TickCount < deadline) {
                try {
                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + PORT + "/");
                    req.Method = "GET";
                    req.Timeout = 1500;
                    req.ReadWriteTimeout = 1500;
                    using (var resp = (System.Net.HttpWebResponse)req.GetResponse()) {
                        if ((int)resp.StatusCode < 500) return true;
                    }
                } catch {}
                Thread.Sleep(300);
            }
            return false;
        }

        static void ExitApp() {
            // The flag is set before Cleanup kills node, so the Exited balloon is suppressed.
            exiting = true;
            Cleanup();
            tray.Visible = false;
            Application.Exit();
            // Environment.Exit ends the process on this thread, so Application.Run never returns
            // and the Cleanup call after it in Main is not reached.
            Environment.Exit(0);
        }

        static void Cleanup() {
            // Windows are closed first, then the node child is killed, then the port is swept
            // again for any listener that is still left.
            CloseAppWindows();
            try { if (nodeProc != null && !nodeProc.HasExited) nodeProc.Kill(); } catch {}
            KillPortPids(PORT);
        }

        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        static void CloseAppWindows() {
            // 关闭我们打开的应用窗口：向窗口发送 WM_CLOSE
            int closed = 0;
            // WM_CLOSE is posted, not sent, so closing happens asynchronously. Every visible
            // top-level window with exactly this title matches, whatever process owns it.
            EnumWindows((hWnd, lParam) => {
                try {
                    if (!IsWindowVisible(hWnd)) return true;
                    var sb = new System.Text.StringBuilder(256);
                    GetWindowText(hWnd, sb, 256);
                    if (sb.ToString() == "示例工程资料管理系统") {
                        PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                        closed++;
                    }
                } catch {}
                return true;
            }, IntPtr.Zero);
            if (closed > 0) Log("closed app windows=" + closed);
        }

        static void OpenSystem() {
            string exe = FindAppBrowser();
            if (exe != null) {
                try {
                    Log("app window via " + exe);
                    Process.Start(new ProcessStartInfo {
                        FileName = exe,
                        Arguments = "--app=http://127.0.0.1:" + PORT + "/ --window-size=1440,960",
                        UseShellExecute = true
                    });
                    // Resizing runs on a pool thread so the tray click handler returns at once
                    // while the window is still appearing.
                    ThreadPool.QueueUserWorkItem(_ => ResizeAppWindowLoop());
                } catch (Exception ex) {
                    Log("app window failed: " + ex.Message + " -> fallback browser");
                    OpenBrowser();
                }
            } else {
                Log("no edge/chrome found -> default browser");
                OpenBrowser();
            }
        }

        static void ResizeAppWindowLoop() {
            // 等浏览器 --app 窗口弹出（最多 ~12s），找到标题匹配的可见窗口，
            // 把它调为 1440x960 并在屏幕上居中
            for (int i = 0; i < 24; i++) {
                Thread.Sleep(500);
                IntPtr target = IntPtr.Zero;
                // The callback returns false at the first match, which stops enumeration, so only
                // one window is resized.
                EnumWindows((hWnd, lParam) => {
                    try {
                        if (!IsWindowVisible(hWnd)) return true;
                        var sb = new System.Text.StringBuilder(256);
                        GetWindowText(hWnd, sb, 256);
                        if (sb.ToString() == "示例工程资料管理系统") { target = hWnd; return false; }
                    } catch {}
                    return true;
                }, IntPtr.Zero);
                if (target != IntPtr.Zero) {
                    // Indexes 0 and 1 give the primary screen's width and height. On 1920x1080 the
                    // window goes to (240,60); on 1366x768 both offsets are negative and are
                    // clamped to 0.
                    int sw = GetSystemMetrics(0), sh = GetSystemMetrics(1);
                    int w = 1440, h = 960;
                    int x = (sw - w) / 2; if (x < 0) x = 0;
                    int y = (sh - h) / 2; if (y < 0) y = 0;
                    bool ok = MoveWindow(target, x, y, w, h, true);
                    Log("resize app window -> " + w + "x" + h + " at(" + x + "," + y + ") ok=" + ok);
                    return;
                }
            }
            Log("resize app window: window not found in 12s");
        }

        static string FindAppBrowser() {
            // 优先 Edge（Win10/11 自带），其次 Chrome
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Candidates are checked in this order, Edge paths before Chrome paths, and the first
            // existing file wins; null means none was found.
            string[] candidates = {
                Path.Combine(pf86, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(pf, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(local, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(pf, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(pf86, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe")
            };
            foreach (string p in candidates) {
                try { if (File.Exists(p)) return p; } catch {}
            }
            return null;
        }

        static void OpenBrowser() {
            try {
                // Shell-executes the URL so the system's default handler opens it. If that throws,
                // the address is shown for manual entry.
                Process.Start("http://127.0.0.1:" + PORT + "/");
            } catch {
                MessageBox.Show("无法自动打开浏览器，请手动访问：\nhttp://127.0.0.1:" + PORT, "示例工程资料管理系统", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Runs netstat -ano through cmd with output redirected to a temp file, waits up to 5 s,
        /// then kills every PID listening on the port except this process.
        /// </summary>
        static void KillPortPids(int port) {
            try {
                Log("KillPortPids(" + port + ") begin");
                string outFile = Path.Combine(Path.GetTempPath(), "yt_netstat_" + port + ".txt");
                // The previous output is deleted first, so a failed netstat run reads an empty
                // string instead of stale lines.
                try { File.Delete(outFile); } catch {}
                var nsPsi = new ProcessStartInfo("cmd.exe", "/c netstat -ano > \"" + outFile + "\" 2>&1") {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                var nsp = Process.Start(nsPsi);
                Log("netstat spawned pid=" + (nsp == null ? -1 : nsp.Id));
                bool done = nsp.WaitForExit(5000);
                Log("netstat wait done ok=" + done);
                if (!done) {
                    try { nsp.Kill(); } catch {}
                    Log("netstat timeout, killed");
                }
                // A missing output file leaves an empty string, so the loop below finds nothing to
                // kill.
                string output = File.Exists(outFile) ? File.ReadAllText(outFile) : "";
                Log("netstat output length=" + output.Length);
                string marker = ":" + port + " ";
                foreach (var line in output.Split(new[] { '\n' })) {
                    if (line.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) >= 0 && line.IndexOf(marker, StringComparison.Ordinal) >= 0) {
                        var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        int pid;
                        // A line needs at least five fields and a positive PID that is not this
                        // launcher's own.
                        if (parts.Length >= 5 && int.TryParse(parts[parts.Length - 1], out pid) && pid > 0 && pid != Process.GetCurrentProcess().Id) {
                            try {
                                var p = Process.GetProcessById(pid);
                                p.Kill();
                                // Waits up to 2 s so the port is released before the caller goes
                                // on.
                                p.WaitForExit(2000);
                                Log("killed pid=" + pid);
                            } catch (Exception ex) {
                                Log("kill pid=" + pid + " failed: " + ex.Message);
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Log("KillPortPids error: " + ex);
            }
        }
    }
}
