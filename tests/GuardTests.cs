/*
 * Tests the TaskbarClockGuard assembly by loading it, creating its GuardContext through reflection
 * and calling its private handlers directly, or by running the assembly under mono as a separate
 * process. Most UI tests go through Sta, which queues the test body onto one shared STA thread and
 * waits for it. The body writes the clock text to a temp file, drives ticks, events or menu
 * clicks, and then watches the explorer processes and the context's private fields. Every test
 * shares the clock file, the process list, the current directory and environment variables, so
 * parallel runs are turned off.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaskbarClockGuard.Tests
{
    public class GuardTests
    {
        /// <summary>
        /// Loaded once and reused by both reflection calls and StartGuard, which needs its file
        /// path.
        /// </summary>
        static readonly Assembly Guard = Assembly.Load("TaskbarClockGuard");
        /// <summary>
        /// A file in a fresh temp folder; NewContext points TASKBAR_CLOCK at it, and ShowClock
        /// rewrites it to set the text each check sees.
        /// </summary>
        static readonly string Clock = Path.Combine(TempFolder(), "clock.txt");
        /// <summary>
        /// Five hours from the current time, so it is far outside any tolerance that IsClose
        /// allows, unlike the three-minute gap that still counts as a mismatch.
        /// </summary>
        static readonly string Stale = DateTime.Now.AddHours(5).ToString("HH:mm");

        /// <summary>
        /// Static fields start in textual order, so Clock and Stale already exist when the UI
        /// thread starts.
        /// </summary>
        static readonly BlockingCollection<Action> UiWork = StartUiThread();

        /// Mono's Windows Forms marshals posts to the first thread that made a control, so every
        /// test's UI runs on this one thread.
        static BlockingCollection<Action> StartUiThread()
        {
            // The consumer runs queued actions one at a time and in order, so a body only starts
            // after the one before it has finished.
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(delegate () { foreach (Action body in work.GetConsumingEnumerable()) { body(); } });
            // Background, so the endless consuming loop does not keep the test process alive; STA
            // is set before Start because Windows Forms needs it.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// Runs a test's UI with no SynchronizationContext yet, as on a new thread, and ends the
        /// stand-in Explorers it caused.
        static void Sta(Action body)
        {
            Exception error = null;
            // Killing explorer processes before the body runs means each count in the body starts
            // from zero.
            EndExplorers();
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                UiWork.Add(delegate ()
                {
                    SynchronizationContext.SetSynchronizationContext(null);
                    // The exception is caught on the UI thread and kept, so the queue thread
                    // survives and later tests can still run.
                    try { body(); } catch (Exception ex) { error = ex; }
                    // Set after the catch, so Wait returns whether the body passed or threw.
                    done.Set();
                });
                done.Wait();
            }
            EndExplorers();
            // Rethrown on the test thread with the UI error as inner exception, after cleanup has
            // already run.
            if (error != null) { throw new Exception("UI thread failed", error); }
        }

        static object NewContext(bool background)
        {
            Environment.SetEnvironmentVariable("TASKBAR_CLOCK", Clock);
            // The bool goes to the GuardContext constructor; the tests pass true for a background
            // start and false for the first-run question.
            return Activator.CreateInstance(Guard.GetType("TaskbarClockGuard.GuardContext"), new object[] { background });
        }

        static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            // Only non-public methods are searched; a Type target means a static method, so Invoke
            // gets a null instance.
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target is Type ? null : target, args);
        }

        static object Field(object context, string name)
        {
            // Reads a private instance field by name, so a renamed field fails here with a null
            // reference.
            return context.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
        }

        static ToolStripItem Item(object context, string name)
        {
            return (ToolStripItem)Field(context, name);
        }

        /// <summary>
        /// First throws if no menu item has exactly this text, which fails the test.
        /// </summary>
        static void Click(object context, string text)
        {
            ((ContextMenuStrip)Field(context, "_menu")).Items.Cast<ToolStripItem>().First(item => item.Text == text).PerformClick();
        }

        /// Starts a timer that answers the next message box and keeps its text.
        static Func<string> Answer(DialogResult answer)
        {
            // Set inside the tick handler and read through the returned closure, after the box has
            // closed.
            string text = null;
            // A Windows Forms timer ticks on this UI thread, inside the message loop of the modal
            // box, so it must be started before the call that opens the box.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms)
                {
                    // The button is matched by the enum name as its text, such as "Yes", "No" or
                    // "OK".
                    Button button = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer.ToString());
                    if (button == null) { continue; }
                    // Disposed before clicking, so a later box is not answered by the same timer.
                    timer.Dispose();
                    // Reads Mono's private message-box field that holds the shown text.
                    text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    button.PerformClick();
                    return;
                }
            };
            timer.Start();
            return () => text;
        }

        static void ShowClock(string text)
        {
            File.WriteAllText(Clock, text);
        }

        static int[] Explorers()
        {
            return Process.GetProcessesByName("explorer").Select(p => p.Id).ToArray();
        }

        /// One stand-in Explorer runs and has brought the clock back to the current time.
        static bool ExplorerIsBack()
        {
            return Explorers().Length == 1 && File.ReadAllText(Clock).Trim() == DateTime.Now.ToString("HH:mm");
        }

        static void EndExplorers()
        {
            foreach (Process p in Process.GetProcessesByName("explorer")) { p.Kill(); p.WaitForExit(); }
        }

        /// Pumps the thread's messages until the condition holds or the seconds pass.
        static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // DoEvents lets Windows Forms timers on this thread tick while waiting; the condition
            // is checked once more at the end so a last-moment success still counts.
            while (!condition() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(50); }
            return condition();
        }

        static string TempFolder(params string[] files)
        {
            // The "N" format gives 32 hex digits without dashes, a name unique to each call.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files) { File.WriteAllText(Path.Combine(folder, file), ""); }
            return folder;
        }

        static Process StartGuard(string folder, string arg)
        {
            // The path is quoted so spaces in it survive; UseShellExecute is false so
            // WorkingDirectory becomes the child's current directory.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Guard.Location + "\" " + arg) { WorkingDirectory = folder, UseShellExecute = false });
        }

        [Fact]
        public void SelftestExitsAtOnceWithoutCleanup()
        {
            // The same .cmd name that a background start is expected to delete, so its survival
            // shows that the self-test skips cleanup.
            string folder = TempFolder("桌面时钟自动守护.cmd");
            Process guard = StartGuard(folder, "--selftest");
            Assert.True(guard.WaitForExit(20000));
            Assert.Equal(0, guard.ExitCode);
            Assert.True(File.Exists(Path.Combine(folder, "桌面时钟自动守护.cmd")));
        }

        [Fact]
        public void StaleClockRestartsExplorerAfterTwoMismatches()
        {
            Sta(delegate ()
            {
                using (IDisposable context = (IDisposable)NewContext(true))
                {
                    // A match between two mismatches starts the count again.
                    foreach (string shown in new string[] { Stale, DateTime.Now.ToString("HH:mm"), Stale })
                    {
                        ShowClock(shown);
                        Call(context, "CheckTimerTick", null, EventArgs.Empty);
                    }
                    // After stale, current, stale the count is one, so no explorer should appear
                    // within 3 seconds.
                    Assert.False(WaitFor(() => Explorers().Length > 0, 3));
                    // A second stale tick in a row makes two mismatches, which must bring an
                    // explorer back within 15 seconds.
                    Call(context, "CheckTimerTick", null, EventArgs.Empty);
                    Assert.True(WaitFor(ExplorerIsBack, 15));
                }
            });
        }

        [Fact]
        public void TimeChangeBurstRestartsExplorerOnce()
        {
            Sta(delegate ()
            {
                using (IDisposable context = (IDisposable)NewContext(true))
                {
                    // Three events in a row; the guard must collapse them into a single restart.
                    for (int i = 0; i < 3; i++) { Call(context, "TimeChanged", null, EventArgs.Empty); }
                    Assert.True(WaitFor(() => Explorers().Length == 1, 10));
                    int[] first = Explorers();
                    // Only pumps messages for 4 seconds, so a late second restart would change the
                    // process IDs.
                    WaitFor(() => false, 4);
                    Assert.Equal(first, Explorers());
                    Assert.Equal("系统时间已变化", Field(context, "_reason"));
                }
            });
        }

        [Fact]
        public void FirstRunQuestionWritesTheStartupEntryOnYesOnly()
        {
            Sta(delegate ()
            {
                // The startup entry is checked in the current directory, so each test switches to
                // an empty folder first.
                Directory.SetCurrentDirectory(TempFolder());
                // Armed before the constructor because the first-run question is modal and would
                // otherwise block.
                Answer(DialogResult.No);
                ((IDisposable)NewContext(false)).Dispose();
                // Answering No leaves the folder empty.
                Assert.Empty(Directory.GetFiles("."));
                Answer(DialogResult.Yes);
                using (IDisposable context = (IDisposable)NewContext(false))
                {
                    Assert.Contains("--background", File.ReadAllText("任务栏时钟自动修复.cmd"));
                    Assert.Equal("任务栏时钟守护：已启用", Item(context, "_status").Text);
                    Assert.Equal("关闭开机自动守护", Item(context, "_autoStart").Text);
                }
            });
        }

        [Fact]
        public void AutoStartItemTurnsTheEntryOnAndOff()
        {
            Sta(delegate ()
            {
                Directory.SetCurrentDirectory(TempFolder());
                using (IDisposable context = (IDisposable)NewContext(true))
                {
                    ToolStripItem status = Item(context, "_status"), autoStart = Item(context, "_autoStart");
                    // The first click writes the entry and changes both labels; the second removes
                    // the file and restores them.
                    autoStart.PerformClick();
                    Assert.Contains("--background", File.ReadAllText("任务栏时钟自动修复.cmd"));
                    Assert.Equal(new[] { "任务栏时钟守护：已启用", "关闭开机自动守护" }, new[] { status.Text, autoStart.Text });
                    autoStart.PerformClick();
                    Assert.False(File.Exists("任务栏时钟自动修复.cmd"));
                    Assert.Equal(new[] { "任务栏时钟守护：本次运行有效", "启用开机自动守护" }, new[] { status.Text, autoStart.Text });
                }
            });
        }

        [Fact]
        public void BackgroundStartRemovesTheOlderHelper()
        {
            string folder = TempFolder("桌面时钟自动守护.lnk", "桌面时钟自动守护.cmd");
            string helper = Path.Combine(TempFolder(), "桌面时钟自动守护");
            // A copy of sleep under the helper's name runs as an older instance for 60 seconds.
            File.Copy("/bin/sleep", helper);
            Process older = Process.Start(helper, "60");
            Process guard = StartGuard(folder, "--background");
            try
            {
                // The guard must end the older process well before sleep would finish, and then
                // empty the folder of both files.
                Assert.True(older.WaitForExit(20000));
                Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(folder).Length == 0, 10000));
            }
            finally { guard.Kill(); }
        }

        [Fact]
        public void SecondInstanceReturnsAtOnce()
        {
            // This thread holds the named mutex, so Main, run on another thread, finds it owned.
            using (new Mutex(true, @"Local\TaskbarClockGuard_8B7E21C4"))
            {
                object result = null;
                Thread main = new Thread(delegate () { result = Call(Guard.GetType("TaskbarClockGuard.Program"), "Main", new object[] { new string[] { "--background" } }); });
                main.IsBackground = true;
                main.Start();
                // A Join timeout shows that Main blocked instead of returning.
                Assert.True(main.Join(10000));
                // Main returns 0 when it stops because another instance holds the mutex.
                Assert.Equal(0, result);
            }
        }

        [Fact]
        public void ResumeAndUnlockStartTheCountAgain()
        {
            Sta(delegate ()
            {
                using (IDisposable context = (IDisposable)NewContext(true))
                {
                    Timer restart = (Timer)Field(context, "_restartTimer");
                    // Each tick sees the same stale text; the resume and unlock events between
                    // ticks reset the count to zero.
                    ShowClock(Stale);
                    Call(context, "CheckTimerTick", null, EventArgs.Empty);
                    Call(context, "PowerChanged", null, new PowerModeChangedEventArgs(PowerModes.Resume));
                    Call(context, "CheckTimerTick", null, EventArgs.Empty);
                    Call(context, "SessionChanged", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
                    Call(context, "CheckTimerTick", null, EventArgs.Empty);
                    // After the unlock the count is back at one, so the restart timer stays off.
                    Assert.False(WaitFor(() => restart.Enabled, 1));
                    Call(context, "CheckTimerTick", null, EventArgs.Empty);
                    // The fourth tick is the second mismatch in a row, which enables
                    // _restartTimer.
                    Assert.True(WaitFor(() => restart.Enabled, 1));
                }
            });
        }

        [Fact]
        public void RefreshItemRestartsAHungExplorer()
        {
            Sta(delegate ()
            {
                using (IDisposable context = (IDisposable)NewContext(true))
                {
                    Process hung = Process.Start("explorer.exe");
                    // SIGSTOP freezes the process, so the refresh item has to handle an explorer
                    // that no longer responds.
                    Process.Start("kill", "-STOP " + hung.Id).WaitForExit();
                    ShowClock(Stale);
                    Click(context, "立即刷新任务栏时钟");
                    // The stopped explorer must be ended within 5 seconds and a new one started.
                    Assert.True(hung.WaitForExit(5000));
                    Assert.True(WaitFor(ExplorerIsBack, 10));
                }
            });
        }

        [Fact]
        public void HelpItemShowsTheHelpBox()
        {
            Sta(delegate ()
            {
                using (IDisposable context = (IDisposable)NewContext(true))
                {
                    // Armed before the click, since the help box is modal; help() reads the text
                    // after it closes.
                    Func<string> help = Answer(DialogResult.OK);
                    Click(context, "使用说明");
                    Assert.Contains("每 20 秒", help());
                }
            });
        }

        [Fact]
        public void ExitItemEndsTheProgram()
        {
            Sta(delegate ()
            {
                // Not disposed, because clicking the exit item is what has to shut the context
                // down.
                ApplicationContext context = (ApplicationContext)NewContext(true);
                int ticks = 0;
                using (Timer timer = new Timer { Interval = 200 })
                {
                    // Clicks 退出 once; should Run go on, ends it after 5 s so the test fails.
                    timer.Tick += delegate { if (ticks++ == 0) { Click(context, "退出"); } else if (ticks > 25) { context.ExitThread(); } };
                    timer.Start();
                    Application.Run(context);
                }
                // Run ended after the first tick, so the exit item stopped the message loop by
                // itself.
                Assert.Equal(1, ticks);
                // The tray icon is hidden once the program ends.
                Assert.False(((NotifyIcon)Field(context, "_tray")).Visible);
            });
        }

        [Fact]
        public void ClockTextIsParsedAndComparedWithTolerance()
        {
            Type type = Guard.GetType("TaskbarClockGuard.GuardContext");
            // TryParseClock has an out parameter; reflection writes it back into args[1], which
            // becomes the minutes since midnight.
            Func<string, int?> parse = text => { object[] args = { text, 0 }; return (bool)Call(type, "TryParseClock", args) ? (int?)args[1] : null; };
            // 14 * 60 + 5 = 845.
            Assert.Equal(845, parse("14:05"));
            // A 12-hour text with a prefix parses to 3 * 60 + 7 = 187 and is not moved to the
            // afternoon.
            Assert.Equal(187, parse("下午 3:07"));
            // The full-width colon is accepted just like the ASCII one.
            Assert.Equal(845, parse("14：05"));
            // An hour over 23, a one-digit minute and text with no time are all rejected.
            Assert.Equal(new int?[] { null, null, null }, new[] { parse("25:10"), parse("3:7"), parse("星期五") });

            Func<int, int, bool> close = (shown, now) => (bool)Call(type, "IsClose", shown, now);
            DateTime time = DateTime.Now;
            int now24 = time.Hour * 60 + time.Minute;
            // 23:59 and 00:01 differ by 2 minutes across midnight, which counts as close.
            Assert.True(close(23 * 60 + 59, 1));
            // (h + 11) % 12 + 1 maps hour 0 to 12 and hour 14 to 2, so a 12-hour reading of the
            // current time must still count as close.
            Assert.True(close(((time.Hour + 11) % 12 + 1) * 60 + time.Minute, now24));
            // A gap of 3 minutes, taken modulo 1440, is outside the tolerance.
            Assert.False(close((now24 + 3) % 1440, now24));
        }
    }
}
