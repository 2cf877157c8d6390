using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElsaRex
{
    /// <summary>
    /// One launchable app: Name is shown, Path is the key for launching, icons and use counts, and
    /// Uses is its launch count.
    /// </summary>
    public class Entry { public string Name, Path; public int Uses; }

    static class Program {
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint key);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [DllImport("shell32.dll")] static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);

        /// <summary>作業セットを捨てて返す。常駐メモリは開くたびに溜まるので、隠した直後に呼ぶ</summary>
        public static void Trim() {
            // Passing -1 for both sizes asks Windows to remove as many pages as possible from the
            // working set; any failure is ignored.
            try { SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1)); }
            catch (Exception) { }
        }
        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);

        [STAThread]
        static void Main(string[] args) {
            if (args.Length > 1 && args[0] == "--list") {
                File.WriteAllLines(args[1], Shell.Apps().Select(a => a.Name + "\t" + a.Path));
                return;
            }

            bool mine;
            // initiallyOwned is true, so mine tells whether this process created the mutex; the
            // using keeps holding it until Main returns.
            using (var mutex = new Mutex(true, "ElsaRex.SingleInstance", out mine)) {
                using (var ev = new EventWaitHandle(false, EventResetMode.AutoReset, "ElsaRex.Show")) {
                    // A second launch forwards a show request and quits; started with --tray, as
                    // autostart does, it quits silently so login never pops the window.
                    if (!mine) { if (!args.Contains("--tray")) ev.Set(); return; }

                    // -4 selects per-monitor-v2 DPI awareness; any failure, such as a missing
                    // entry point, is ignored.
                    try { SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch (Exception) { }

                    // タスクバーに別アプリのボタンとして出ないようにする
                    try { SetCurrentProcessExplicitAppUserModelID("ElsaRex"); } catch (Exception) { }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // Reading Handle forces the window handle to exist now. RefreshApps and Toggle
                    // call BeginInvoke and Show on it from background work before the form is ever
                    // shown.
                    var f = new LauncherForm(); _ = f.Handle;
                    f.RefreshApps();

                    var tray = new NotifyIcon { Visible = true };
                    try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                    catch (Exception) { tray.Icon = SystemIcons.Application; }

                    // 押すキーが他で使われていたら別のキーを試す。どちらも取れなくても、ネコをクリックすれば開く
                    var hk = new HotkeyWindow { OnHotkey = f.Toggle };
                    var hotkey = "Alt+Space";
                    // Modifier 0x1 is Alt, 0x2 Ctrl and 0x4000 suppresses auto-repeat; both tries
                    // use id 1 on the hidden window, which is unregistered after the loop ends.
                    if (!RegisterHotKey(hk.Handle, 1, 0x1 | 0x4000, (uint)Keys.Space)) {
                        hotkey = "Ctrl+Alt+Space";
                        if (!RegisterHotKey(hk.Handle, 1, 0x2 | 0x1 | 0x4000, (uint)Keys.Space))
                            hotkey = "";
                    }
                    tray.Text = "ネコランチャー" + (hotkey != "" ? "（" + hotkey + "）" : "");
                    tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) f.Toggle(); };

                    var menu = new ContextMenuStrip();
                    menu.Items.Add("🐱 開く" + (hotkey != "" ? "（" + hotkey + "）" : ""), null, (s, e) => f.Toggle());
                    var start = new ToolStripMenuItem("Windowsの起動時に開く") { Checked = IsStartup() };
                    // The check mark is re-read from the registry after writing rather than simply
                    // flipped.
                    start.Click += (s, e) => { SetStartup(!start.Checked); start.Checked = IsStartup(); };
                    menu.Items.Add(start);
                    menu.Items.Add("♥ ネコツールズを応援する", null, (s, e) => {
                        try { Shell.Open("https://support.example/launcher/#support"); } catch (Exception) { } });
                    menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add("終わる", null, (s, e) => { tray.Visible = false; Application.Exit(); });
                    tray.ContextMenuStrip = menu;

                    // Without a hotkey the tip points to the tray icon; otherwise the usage tip
                    // repeats on each start until uses.txt exists, which LauncherForm writes after
                    // the first launch.
                    if (hotkey == "") tray.ShowBalloonTip(4000, "ネコランチャー",
                        "Alt+Space が使えませんでした。トレイのネコを押して開けます", ToolTipIcon.Info);
                    else if (!File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElsaRex", "uses.txt")))
                        tray.ShowBalloonTip(4000, "ネコランチャー", hotkey + " で開きます。アプリの名前を少し打って Enter", ToolTipIcon.Info);

                    // Created on the UI thread before Application.Run, so posts from other threads
                    // run on that thread once the loop pumps.
                    var ui = new WindowsFormsSynchronizationContext();
                    // AutoReset means each Set wakes one wait and resets, so each second launch
                    // toggles once; IsBackground lets the process end while the thread is blocked.
                    var watch = new Thread(() => { while (ev.WaitOne()) { ui.Post(_ => f.Toggle(), null); } }) { IsBackground = true };
                    watch.Start();

                    int demo = Array.IndexOf(args, "--demo");
                    f.Demo = demo >= 0;
                    // With "--demo <word>" the form stays up on deactivate and, 1.5 s after
                    // showing, types the word; the timer stops itself so it fires once.
                    if (!args.Contains("--tray"))
                        ui.Post(_ => { f.Toggle();
                            if (demo >= 0 && demo + 1 < args.Length) {
                                var t = new System.Windows.Forms.Timer { Interval = 1500 };
                                t.Tick += (s, e) => { t.Stop(); f.Query(args[demo + 1]); };
                                t.Start();
                            } }, null);
                    else
                        // スタートアップで起動したときは、作業セットを捨てる
                        ui.Post(_ => Trim(), null);

                    Application.Run();
                    // Reached after Application.Exit: release the hotkey and remove the tray icon
                    // before the event and mutex are disposed.
                    UnregisterHotKey(hk.Handle, 1);
                    tray.Dispose();
                }
            }
        }

        static bool IsStartup() {
            using (var k = Registry.CurrentUser.OpenSubKey(RUN))
                return k != null && k.GetValue("ElsaRex") != null;
        }
        // 実行ファイル名でパスを探させない。登録した値そのものを Explorer が起動するので、
        // ここで PATH を引く窓口が要らず、脆弱性の種にもならない
        static void SetStartup(bool on) {
            using (var k = Registry.CurrentUser.CreateSubKey(RUN)) {
                // The exe path is quoted so spaces survive, and --tray makes autostart launch
                // hidden; DeleteValue with false makes a missing value no error.
                if (on) k.SetValue("ElsaRex", "\"" + Application.ExecutablePath + "\" --tray");
                else k.DeleteValue("ElsaRex", false);
            }
        }
    }
}
