/*
 * Tests that run the built ElsaRex.exe with --list, call Program's non-public startup methods
 * through reflection, and drive a LauncherForm as Program would. The constructor points the XDG
 * data and config variables into a fresh temp folder. As a result, the app list contains only the
 * .desktop files written by App, and uses.txt lands where the test can read it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ElsaRex.Tests
{
    // The tests that touch the environment, the registry and the window: run one at a time (the window ones under xvfb-run).
    public class ProgramTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own uniquely named
        /// folder.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elsarex-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// This is the test output folder, where ElsaRex.exe and its path to the stubs folder are
        /// expected.
        /// </summary>
        static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;

        public ProgramTests() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            // This points to a folder that does not exist, so the Directory.Exists filter in the
            // shell stub drops it and the system's installed apps stay out of the list.
            Environment.SetEnvironmentVariable("XDG_DATA_DIRS", Path.Combine(dir, "none"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
            Directory.CreateDirectory(Path.Combine(dir, "applications"));
        }
        /// <summary>
        /// The recursive delete also removes the applications and config folders.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        string App(string file, string name, string exec) {
            var path = Path.Combine(dir, "applications", file);
            // Passing a null name leaves out the Name= line, which gives the nameless entry the
            // list test expects to be skipped.
            File.WriteAllText(path, "[Desktop Entry]\nType=Application\n" + (name != null ? "Name=" + name + "\n" : "") + "Exec=" + exec + "\n");
            return path;
        }
        /// <summary>
        /// A Type argument calls a static method with a null target; any other object calls an
        /// instance method. Either way the method is found by name regardless of visibility.
        /// </summary>
        static object Call(object o, string method, params object[] args) {
            var t = o as Type ?? o.GetType();
            return t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Invoke(o is Type ? null : o, args);
        }

        [Fact]
        public void ListWritesNameTabPathAndSkipsNamelessEntries() {
            var memo = App("memo.desktop", "メモ帳", "true");
            App("broken.desktop", null, "true");
            var output = Path.Combine(dir, "out.txt");
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "ElsaRex.exe") + "\" --list \"" + output + "\"") { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            // The nameless broken.desktop is left out, and each line is the name, a tab, and the
            // full .desktop path.
            Assert.Equal(new[] { "メモ帳\t" + memo }, File.ReadAllLines(output));
        }

        [Fact]
        public void StartupWritesAndDeletesTheRunValue() {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Call(typeof(Program), "SetStartup", true);
            Assert.True((bool)Call(typeof(Program), "IsStartup"));
            using (var k = Registry.CurrentUser.OpenSubKey(run))
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", k.GetValue("ElsaRex"));
            Call(typeof(Program), "SetStartup", false);
            Assert.False((bool)Call(typeof(Program), "IsStartup"));
        }

        [Fact]
        public void LaunchCountsUsesAndTheNextStartListsThem() {
            var ran = Path.Combine(dir, "ran.txt");
            var memo = App("memo.desktop", "メモ帳", "touch " + ran + " %U");
            App("calc.desktop", "電卓", "true");
            // The stubs folder goes first on PATH, so the explorer.exe there is found to start the
            // .desktop file.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(bin, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));

            var f = Loaded();
            f.Query("memo");
            // Row 0 with no modifier keys starts the top result for "memo".
            Call(f, "Go", 0, Keys.None);
            // The launch runs in another process, so the test polls for up to about five seconds
            // for the touched file.
            for (int i = 0; i < 50 && !File.Exists(ran); i++) Thread.Sleep(100);
            Assert.True(File.Exists(ran));
            // Each line of uses.txt holds the count, a tab, and the path.
            Assert.Equal(new[] { "1\t" + memo }, File.ReadAllLines(Path.Combine(dir, "config", "ElsaRex", "uses.txt")));

            // the next start reads the count back, and its empty box lists the used app alone
            var rows = (System.Collections.IList)typeof(LauncherForm).GetField("rows", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Loaded());
            // The unused 電卓 entry is absent, so exactly one row remains.
            var used = Assert.IsType<Entry>(Assert.Single(rows.Cast<object>()));
            Assert.Equal(memo, used.Path);
            Assert.Equal(1, used.Uses);
        }

        // As Program starts it: the handle first, then the app list read in the background.
        static LauncherForm Loaded() {
            // Reading Handle creates the window handle before the background load starts.
            var f = new LauncherForm(); _ = f.Handle;
            f.RefreshApps();
            var loading = typeof(LauncherForm).GetField("loading", BindingFlags.NonPublic | BindingFlags.Instance);
            // No message loop runs in the test, so DoEvents pumps messages while the test waits up
            // to 300 rounds for the loading flag to clear.
            for (int i = 0; i < 300 && (bool)loading.GetValue(f); i++) { Application.DoEvents(); Thread.Sleep(20); }
            return f;
        }
    }
}
