/*
 * Keeps the Windows taskbar clock correct by restarting Explorer whenever the clock falls behind
 * or the system time changes. Main clears out the older helper, takes a per-session mutex so only
 * one instance runs, and then runs a GuardContext message loop with no window. GuardContext reads
 * the taskbar clock's window text every 20 seconds and compares the parsed hour and minute with
 * local time. A system time change, or two mismatches in a row, posts a request that arms a
 * 1.8-second one-shot timer; that timer kills and relaunches Explorer. Auto-start means a
 * Startup-folder shortcut, with a .cmd file as the fallback.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace TaskbarClockGuard
{
    internal static class Program
    {
        /// <summary>
        /// STA is required for Windows Forms and for the late-bound WScript.Shell COM object used
        /// when creating shortcuts. Every path returns 0.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            foreach (string arg in args)
            {
                // This is an exact, case-sensitive match that exits before any side effect: no
                // legacy cleanup, no mutex and no UI.
                if (arg == "--selftest") { return 0; }
            }
            // Background mode suppresses the duplicate-instance message and the first-run prompt
            // or balloon.
            bool background = HasArgument(args, "--background");

            // Cleanup runs before the mutex check, so even a duplicate instance that exits at once
            // still kills the older helper and deletes its startup files.
            StopLegacyGuard();
            RemoveLegacyStartupEntries();

            bool created;
            // Only the first process in this session gets created == true; the "Local\\" prefix
            // limits the name to the current session.
            using (Mutex mutex = new Mutex(true, "Local\\TaskbarClockGuard_8B7E21C4", out created))
            {
                if (!created)
                {
                    if (!background)
                    {
                        MessageBox.Show("任务栏时钟自动修复已经在运行。\r\n\r\n请在桌面右下角托盘区域寻找它的图标。", "任务栏时钟自动修复", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (GuardContext context = new GuardContext(background))
                {
                    Application.Run(context);
                }
                GC.KeepAlive(mutex);
            }
            return 0;
        }

        /// <summary>
        /// Case-insensitive whole-argument match; with an empty array it returns false.
        /// </summary>
        private static bool HasArgument(string[] args, string expected)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, expected, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        private static void StopLegacyGuard()
        {
            try
            {
                // GetProcessesByName takes the process name without ".exe". Each Kill failure is
                // swallowed, so one process that can't be killed doesn't stop the rest.
                Process[] processes = Process.GetProcessesByName("桌面时钟自动守护");
                foreach (Process p in processes)
                {
                    try { p.Kill(); }
                    catch { }
                }
            }
            catch { }
        }

        private static void RemoveLegacyStartupEntries()
        {
            // The single try wraps the whole loop, so the first failing delete silently skips any
            // remaining file.
            try
            {
                string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string[] names = new string[] { "桌面时钟自动守护.lnk", "桌面时钟自动守护.cmd" };
                foreach (string name in names)
                {
                    string path = Path.Combine(startup, name);
                    if (File.Exists(path)) { File.Delete(path); }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Owns the tray icon, its menu, two timers and the SystemEvents subscriptions, with no visible
    /// form. Its lifetime ends when ExitThread stops the message loop.
    /// </summary>
    internal sealed class GuardContext : ApplicationContext
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumChildWindows(IntPtr parent, EnumChildProc callback, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

        /// <summary>
        /// Returning false from the callback stops EnumChildWindows early.
        /// </summary>
        private delegate bool EnumChildProc(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// QueueRestart uses this to marshal SystemEvents callbacks onto the UI thread. When it is
        /// null, every queued restart is ignored.
        /// </summary>
        private readonly SynchronizationContext _ui;
        private readonly NotifyIcon _tray;
        private readonly ContextMenuStrip _menu;
        private readonly ToolStripMenuItem _status;
        private readonly ToolStripMenuItem _autoStart;
        private readonly Timer _restartTimer;
        private readonly Timer _checkTimer;
        /// <summary>
        /// True while RestartExplorer runs. RestartExplorer checks it to refuse overlapping
        /// restarts, and CheckTimerTick checks it to skip polling during a restart.
        /// </summary>
        private bool _restarting;
        private bool _disposed;
        /// <summary>
        /// Counts consecutive polls where the parsed clock disagrees with local time. It is reset
        /// by a match, by unreadable text, by resume, by unlock and after a restart.
        /// </summary>
        private int _stale;
        /// <summary>
        /// QueueRestart sets this last requested reason, and RestartTimerTick reads it to label the
        /// balloon.
        /// </summary>
        private string _reason = "";
        private string _lastText = "";

        public GuardContext(bool background)
        {
            _menu = new ContextMenuStrip();
            _ui = SynchronizationContext.Current;
            _status = new ToolStripMenuItem("任务栏时钟守护：运行中");
            // A disabled item acts only as a status label; UpdateMenuStatus rewrites its text.
            _status.Enabled = false;
            _menu.Items.Add(_status);
            _menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem restart = new ToolStripMenuItem("立即刷新任务栏时钟");
            // A manual refresh bypasses the debounce timer and restarts at once.
            restart.Click += delegate { RestartExplorer(true, "手动刷新"); };
            _menu.Items.Add(restart);

            _autoStart = new ToolStripMenuItem("开机自动守护");
            _autoStart.Click += delegate { ToggleAutoStart(); };
            _menu.Items.Add(_autoStart);

            ToolStripMenuItem help = new ToolStripMenuItem("使用说明");
            help.Click += delegate { ShowHelp(); };
            _menu.Items.Add(help);
            _menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem exit = new ToolStripMenuItem("退出");
            exit.Click += delegate { ExitApplication(); };
            _menu.Items.Add(exit);

            _tray = new NotifyIcon();
            _tray.Text = "任务栏时钟自动修复";
            _tray.Icon = SystemIcons.Application;
            _tray.ContextMenuStrip = _menu;
            _tray.Visible = true;
            _tray.DoubleClick += delegate { ShowHelp(); };

            _restartTimer = new Timer();
            // Debounce of 1800 ms: each QueueRestart stops and restarts this timer, so a burst of
            // time-change events produces one restart, labelled with the last reason.
            _restartTimer.Interval = 1800;
            _restartTimer.Tick += new EventHandler(RestartTimerTick);

            _checkTimer = new Timer();
            // Polling every 20 s. Mismatches at 20 s (_stale=1) and at 40 s (_stale=2) queue a
            // restart, which runs about 1.8 s later.
            _checkTimer.Interval = 20000;
            _checkTimer.Tick += new EventHandler(CheckTimerTick);
            _checkTimer.Start();

            // SystemEvents events are static, so these handlers keep this instance alive until
            // DisposeResources removes them.
            SystemEvents.TimeChanged += new EventHandler(TimeChanged);
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(PowerChanged);
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SessionChanged);
            Application.ApplicationExit += new EventHandler(ApplicationExit);

            // Only an interactive launch asks about auto-start. If no entry exists it offers to
            // create one; otherwise it just confirms with a balloon.
            if (!background)
            {
                if (!IsAutoStartEnabled())
                {
                    DialogResult result = MessageBox.Show(
                        "已确认卡住的是 Windows 任务栏时钟（explorer.exe）。\r\n\r\n是否启用开机自动守护？\r\n\r\n启用后，系统时间变化或任务栏时钟停止刷新时，会自动重启 Explorer。\r\n桌面和任务栏会短暂闪烁，已经打开的文件夹窗口可能关闭。",
                        "任务栏时钟自动修复",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button1);
                    if (result == DialogResult.Yes) { TryEnableAutoStart(true); }
                }
                else
                {
                    Balloon("任务栏时钟自动修复正在运行", "系统时间变化或任务栏时钟卡住时会自动刷新。");
                }
            }
            UpdateMenuStatus();
        }

        private void RestartTimerTick(object sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot: one Tick per queued request.
            _restartTimer.Stop();
            RestartExplorer(true, _reason);
        }

        private void CheckTimerTick(object sender, EventArgs e)
        {
            if (!_restarting) { CheckClock(); }
        }

        private void TimeChanged(object sender, EventArgs e)
        {
            QueueRestart("系统时间已变化");
        }

        private void PowerChanged(object sender, PowerModeChangedEventArgs e)
        {
            // After resume, the mismatch count starts from zero, so two fresh mismatches are
            // needed before a restart.
            if (e.Mode == PowerModes.Resume)
            {
                _stale = 0;
                _lastText = "";
            }
        }

        private void SessionChanged(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                _stale = 0;
                _lastText = "";
            }
        }

        private void QueueRestart(string reason)
        {
            // Requests may arrive on a SystemEvents thread. The disposed check is repeated inside
            // the posted callback because disposal can happen between posting and running.
            if (_disposed || _ui == null) { return; }
            _ui.Post(delegate(object state)
            {
                if (_disposed) { return; }
                _reason = reason;
                _restartTimer.Stop();
                _restartTimer.Start();
            }, null);
        }

        private void CheckClock()
        {
            try
            {
                // Empty text means the tray or clock window was not found. Like unparseable text,
                // it resets the count, so only consecutive parsed mismatches trigger a restart.
                string text = GetTaskbarClockText();
                if (string.IsNullOrEmpty(text))
                {
                    _stale = 0;
                    return;
                }
                _lastText = text;
                int shown;
                if (!TryParseClock(text, out shown))
                {
                    _stale = 0;
                    return;
                }
                // Minutes since local midnight; for example, 14:05 gives 845.
                int now = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
                if (IsClose(shown, now))
                {
                    _stale = 0;
                }
                else
                {
                    _stale++;
                    // Once the threshold is reached, every further mismatch queues again, and the
                    // timer restart keeps pushing the single restart back.
                    if (_stale >= 2) { QueueRestart("任务栏时钟停止刷新"); }
                }
            }
            catch { _stale = 0; }
        }

        /// <summary>
        /// Compares on a circular 1440-minute day with a 2-minute tolerance. Shown 23:59 (1439)
        /// against now 00:01 (1) gives diff 1438, so min(1438, 2) = 2, which counts as close.
        /// </summary>
        private static bool IsClose(int shown, int now)
        {
            int diff = Math.Abs(shown - now);
            diff = Math.Min(diff, 1440 - diff);
            if (diff <= 2) { return true; }

            // 如果时钟设置为 12 小时制，需要同时接受上午/下午两种格式。
            int h12 = ((DateTime.Now.Hour + 11) % 12) + 1;
            int now12 = h12 * 60 + DateTime.Now.Minute;
            diff = Math.Abs(shown - now12);
            diff = Math.Min(diff, 1440 - diff);
            return diff <= 2;
        }

        private static bool TryParseClock(string text, out int minutes)
        {
            minutes = 0;
            // Takes the first 1–2 digit hour, then an ASCII or full-width colon, then two minute
            // digits, with no digit on either side. "3:07 PM" yields 187; the AM/PM marker is
            // ignored, which is why IsClose also tries the 12-hour form.
            Match match = Regex.Match(text, @"(?<!\d)(\d{1,2})[:：](\d{2})(?!\d)");
            if (!match.Success) { return false; }
            int h, m;
            if (!int.TryParse(match.Groups[1].Value, out h) || !int.TryParse(match.Groups[2].Value, out m)) { return false; }
            // Values such as "25:10" are rejected as non-times rather than wrapped.
            if (h < 0 || h > 23 || m < 0 || m > 59) { return false; }
            minutes = h * 60 + m;
            return true;
        }

        private static string GetTaskbarClockText()
        {
            // Returns "" whenever the tray or clock window is missing; CheckClock treats that as
            // no reading.
            IntPtr tray = FindWindow("Shell_TrayWnd", null);
            if (tray == IntPtr.Zero) { return ""; }
            IntPtr clock = IntPtr.Zero;
            EnumChildWindows(tray, delegate(IntPtr hwnd, IntPtr p)
            {
                string cls = ClassName(hwnd);
                // EnumChildWindows also visits nested descendants. The first class name containing
                // "Clock" wins; the "TrayClock" test is already covered by the broader "Clock"
                // test.
                if (cls.IndexOf("TrayClock", StringComparison.OrdinalIgnoreCase) >= 0 || cls.IndexOf("Clock", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    clock = hwnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            if (clock == IntPtr.Zero) { return ""; }
            // Text longer than the 512-character buffer is cut off.
            StringBuilder text = new StringBuilder(512);
            GetWindowText(clock, text, text.Capacity);
            return text.ToString();
        }

        private static string ClassName(IntPtr hwnd)
        {
            StringBuilder builder = new StringBuilder(256);
            GetClassName(hwnd, builder, builder.Capacity);
            return builder.ToString();
        }

        /// <summary>
        /// Runs on the UI thread, and the two Sleeps block it for about 3.5 s, so the tray menu
        /// does not respond during a restart. Every accessible "explorer" process is killed before
        /// one new instance starts.
        /// </summary>
        private void RestartExplorer(bool showResult, string reason)
        {
            if (_restarting) { return; }
            _restarting = true;
            try
            {
                try
                {
                    Process[] explorers = Process.GetProcessesByName("explorer");
                    foreach (Process p in explorers)
                    {
                        try { p.Kill(); }
                        catch { }
                    }
                    Thread.Sleep(1000);
                    Process.Start(new ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = true });
                    Thread.Sleep(2500);
                    // The counters are reset only after the 2.5 s wait, so the next poll does not
                    // count a mismatch from before the restart.
                    _stale = 0;
                    _lastText = "";
                    if (showResult)
                    {
                        // With reason "系统时间已变化" the text becomes that reason followed by
                        // "，任务栏已重新加载。"; with an empty reason only the default sentence is shown.
                        string message = string.IsNullOrEmpty(reason) ? "任务栏已重新加载。" : reason + "，任务栏已重新加载。";
                        Balloon("任务栏时钟已自动刷新", message);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are reported only through a balloon, and only when showResult is
                    // set.
                    if (showResult) { Balloon("自动刷新失败", ex.Message); }
                }
            }
            finally { _restarting = false; }
        }

        private void UpdateMenuStatus()
        {
            // Auto-start state is never stored; it is read from the Startup folder each time.
            bool enabled = IsAutoStartEnabled();
            _status.Text = enabled ? "任务栏时钟守护：已启用" : "任务栏时钟守护：本次运行有效";
            _autoStart.Text = enabled ? "关闭开机自动守护" : "启用开机自动守护";
        }

        private void ToggleAutoStart()
        {
            if (IsAutoStartEnabled())
            {
                try
                {
                    DeleteStartupEntries();
                    Balloon("已关闭开机自动守护", "本次运行仍会继续守护。");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("关闭失败：" + ex.Message, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                TryEnableAutoStart(true);
            }
            UpdateMenuStatus();
        }

        /// <summary>
        /// Existing entries are deleted first, so only one form exists afterwards. The shortcut
        /// passes --background; if shortcut creation throws, a .cmd file is written instead. A
        /// failure in the fallback write falls through to the outer catch, which returns false.
        /// </summary>
        private bool TryEnableAutoStart(bool showResult)
        {
            try
            {
                DeleteStartupEntries();
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string shortcut = Path.Combine(folder, "任务栏时钟自动修复.lnk");
                string exe = Application.ExecutablePath;
                try
                {
                    CreateShortcut(shortcut, exe, "--background", Path.GetDirectoryName(exe));
                }
                catch
                {
                    string cmd = Path.Combine(folder, "任务栏时钟自动修复.cmd");
                    // The empty quoted string is start's window-title argument; without it, the
                    // quoted exe path would be taken as the title.
                    File.WriteAllText(cmd, "@echo off\r\nstart \"\" \"" + exe + "\" --background\r\n", Encoding.Default);
                }
                if (showResult) { Balloon("开机自动守护已启用", "以后任务栏时钟卡住会自动刷新。"); }
                return true;
            }
            catch (Exception ex)
            {
                if (showResult) { MessageBox.Show("启用失败：" + ex.Message, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                return false;
            }
        }

        /// <summary>
        /// Has no catch: delete failures propagate to ToggleAutoStart or TryEnableAutoStart, which
        /// report them.
        /// </summary>
        private static void DeleteStartupEntries()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string[] names = new string[] { "任务栏时钟自动修复.lnk", "任务栏时钟自动修复.cmd" };
            foreach (string name in names)
            {
                string path = Path.Combine(folder, name);
                if (File.Exists(path)) { File.Delete(path); }
            }
        }

        private static bool IsAutoStartEnabled()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Either file counts as enabled, matching the two forms that TryEnableAutoStart can
            // write.
            return File.Exists(Path.Combine(folder, "任务栏时钟自动修复.lnk")) ||
                   File.Exists(Path.Combine(folder, "任务栏时钟自动修复.cmd"));
        }

        private static void CreateShortcut(string path, string target, string args, string workDir)
        {
            // Late-bound COM through the WScript.Shell ProgID. The exception thrown when the
            // ProgID is missing is what triggers the .cmd fallback in TryEnableAutoStart.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) { throw new InvalidOperationException("系统不支持创建快捷方式"); }
            object shell = Activator.CreateInstance(shellType);
            object link = null;
            try
            {
                link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                linkType.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { args });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workDir });
                // Setting the properties only changes the in-memory link object; Save is what
                // writes the .lnk file.
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                // Both COM objects are released in finally even when a step above throws.
                if (link != null) { Marshal.FinalReleaseComObject(link); }
                if (shell != null) { Marshal.FinalReleaseComObject(shell); }
            }
        }

        private void ShowHelp()
        {
            MessageBox.Show(
                "任务栏时钟自动修复\r\n\r\n已确认卡住的是 Windows 任务栏时钟（explorer.exe），不是桌面小工具。\r\n\r\n程序会在系统时间变化时自动重启 Explorer，并每 20 秒检查任务栏时钟文字。\r\n发现时钟落后时会自动刷新。\r\n\r\n提醒：刷新时桌面和任务栏会闪一下，已打开的文件夹窗口可能会关闭。",
                "使用说明",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private void Balloon(string title, string text)
        {
            // After disposal the tray icon is gone, so balloons become no-ops; display errors are
            // swallowed.
            if (_disposed) { return; }
            try { _tray.ShowBalloonTip(2500, title, text, ToolTipIcon.Info); }
            catch { }
        }

        private void ApplicationExit(object sender, EventArgs e)
        {
            DisposeResources();
        }

        private void ExitApplication()
        {
            DisposeResources();
            // ExitThread ends Application.Run. Main's using block then calls Dispose, which finds
            // _disposed already set and skips the cleanup.
            ExitThread();
        }

        /// <summary>
        /// Idempotent through _disposed. Each step has its own try so that one failure doesn't skip
        /// the rest. Removing handlers with new delegate instances works because delegates compare
        /// equal by target and method.
        /// </summary>
        private void DisposeResources()
        {
            if (_disposed) { return; }
            _disposed = true;
            try { SystemEvents.TimeChanged -= new EventHandler(TimeChanged); }
            catch { }
            try { SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(PowerChanged); }
            catch { }
            try { SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SessionChanged); }
            catch { }
            try { Application.ApplicationExit -= new EventHandler(ApplicationExit); }
            catch { }
            try { _checkTimer.Stop(); _checkTimer.Dispose(); }
            catch { }
            try { _restartTimer.Stop(); _restartTimer.Dispose(); }
            catch { }
            // Hiding before disposing stops the icon from lingering in the notification area.
            try { _tray.Visible = false; _tray.Dispose(); }
            catch { }
            try { _menu.Dispose(); }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { DisposeResources(); }
            base.Dispose(disposing);
        }
    }
}
