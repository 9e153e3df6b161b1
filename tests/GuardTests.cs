using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaskbarClockGuard.Tests
{
    public class GuardTests
    {
        static readonly Assembly Guard = Assembly.Load("TaskbarClockGuard");

        static string TempFolder(params string[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files) { File.WriteAllText(Path.Combine(folder, file), ""); }
            return folder;
        }

        static Process StartGuard(string folder, string arg)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + Guard.Location + "\" " + arg) { WorkingDirectory = folder, UseShellExecute = false });
        }

        [Fact]
        public void SelftestExitsAtOnceWithoutCleanup()
        {
            string folder = TempFolder("桌面时钟自动守护.cmd");
            Process guard = StartGuard(folder, "--selftest");
            Assert.True(guard.WaitForExit(20000));
            Assert.Equal(0, guard.ExitCode);
            Assert.True(File.Exists(Path.Combine(folder, "桌面时钟自动守护.cmd")));
        }
    }
}
