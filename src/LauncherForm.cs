/*
 * Borderless, always-on-top launcher window with a query box, an owner-drawn result list and a
 * hint line. Each text change rebuilds rows (a calculator result, search hits plus a web-search
 * row, or the most-used apps when empty), resizes the form to fit and refills the list, which
 * DrawRow paints from the same rows. Enter or a click runs the selected row through Go, which
 * counts app launches in a path-keyed table saved to uses.txt and then hides. The app list reloads
 * on a background thread at most every five minutes, and hiding collects garbage and trims the
 * working set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ElsaRex
{
    class LauncherForm : Form {
        static readonly Color Amber = Color.FromArgb(0xF5, 0x9E, 0x0B);
        static readonly Color Paper = Color.FromArgb(0xFF, 0xFB, 0xF0);
        static readonly Color Ink = Color.FromArgb(0x12, 0x12, 0x12);
        static readonly Color Sel = Color.FromArgb(0xFF, 0xEC, 0xC4);

        /// <summary>
        /// Per-user roaming folder for uses.txt; Program checks the same path to decide whether to
        /// show its first-run tip.
        /// </summary>
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElsaRex"); } }

        readonly TextBox box = new TextBox();
        readonly ListBox list = new ListBox();
        readonly Label hint = new Label();
        /// <summary>
        /// Replaced as a whole by RefreshApps on the UI thread; only each entry's Uses changes in
        /// place.
        /// </summary>
        List<Entry> apps = new List<Entry>();
        /// <summary>
        /// Launch counts keyed by Entry.Path; they survive app-list reloads and are copied into
        /// each fresh Entry.Uses.
        /// </summary>
        readonly Dictionary<string, int> uses = new Dictionary<string, int>();
        /// <summary>
        /// Icon cache keyed by path; a failed lookup is stored as null, so it is not retried.
        /// </summary>
        readonly Dictionary<string, Image> icons = new Dictionary<string, Image>();
        /// <summary>
        /// Mirrors list.Items index for index; DrawRow, OnKey and Go index into it, so both are
        /// refilled together.
        /// </summary>
        List<object> rows = new List<object>();
        DateTime loaded = DateTime.MinValue;
        bool loading;
        public bool Demo;

        class Calc { public double V; }
        class Web { public string Q; }

        public LauncherForm() {
            Text = "ネコランチャー";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Amber; Padding = new Padding(2);
            KeyPreview = true;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(620, 64);

            var paper = new Panel { Dock = DockStyle.Fill, BackColor = Paper, Padding = new Padding(12, 10, 12, 8) };

            box.Dock = DockStyle.Top; box.BorderStyle = BorderStyle.None;
            box.Font = new Font("Yu Gothic UI", 18F);
            box.BackColor = Paper; box.ForeColor = Ink;
            box.TextChanged += (s, e) => UpdateRows();

            list.Dock = DockStyle.Fill; list.BorderStyle = BorderStyle.None; list.BackColor = Paper;
            list.DrawMode = DrawMode.OwnerDrawFixed; list.ItemHeight = 40; list.IntegralHeight = false;
            list.DrawItem += DrawRow;
            list.MouseClick += (s, e) => Go(list.SelectedIndex, ModifierKeys);

            hint.Dock = DockStyle.Bottom; hint.Height = 18; hint.ForeColor = Color.Gray;
            hint.Font = new Font("Yu Gothic UI", 8.5F);
            hint.Text = "Enter で開く ／ Ctrl+Enter でファイルの場所 ／ 式を打つと計算（Enter でコピー） ／ Esc で閉じる";
            paper.Controls.Add(list); paper.Controls.Add(hint); paper.Controls.Add(box);
            Controls.Add(paper);

            KeyDown += OnKey;
            // Clicking elsewhere hides the launcher, except in demo mode where the window must
            // stay up.
            Deactivate += (s, e) => { if (!Demo) HideNow(); };

            LoadUses();
        }

        /// <summary>アプリ一覧を裏で読む。5分以内に読んだなら読み直さない</summary>
        public void RefreshApps() {
            // loaded changes only on success, so a failed scan is retried on the next call, while
            // the loading flag stops overlapping scans.
            if (loading || (DateTime.Now - loaded).TotalMinutes < 5) return;
            loading = true;
            // Shell.Apps creates a COM shell object, so it runs on its own STA thread; BeginInvoke
            // hands the result back so apps, uses and loading are updated on the UI thread.
            var t = new Thread(() => {
                List<Entry> fresh = null;
                try { fresh = Shell.Apps(); } catch (Exception) { }
                BeginInvoke(new Action(() => {
                    if (fresh != null) {
                        apps = fresh;
                        // Copies saved counts onto the new entries; paths with no saved count
                        // start at 0.
                        foreach (var a in apps) { int n; a.Uses = uses.TryGetValue(a.Path, out n) ? n : 0; }
                        loaded = DateTime.Now;
                    }
                    loading = false; UpdateRows();
                    GC.Collect();
                    if (!Visible) Program.Trim();
                }));
            });
            t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start();
        }

        void UpdateRows() {
            string q = box.Text.Trim();
            rows.Clear();
            double? calc = Logic.Calc(q);
            // The calculator row comes first, so Enter on a pure expression copies the answer.
            if (calc != null) rows.Add(new Calc { V = calc.Value });
            // For example "note" gives up to 8 matches plus the web row; an empty box shows up to
            // 6 apps with a nonzero count, most used first.
            if (q.Length > 0)
                rows.AddRange(Logic.Search(apps, q, 8).Cast<object>().Concat(new[] { (object)new Web { Q = q } }));
            else
                rows.AddRange(apps.Where(a => a.Uses > 0).OrderByDescending(a => a.Uses).Take(6).Cast<object>());

            // Each row is 40 pixels. For example, 3 rows give 64 + 3×40 + 24 = 208 pixels of
            // client height. The size is set before the list is filled, so selecting row 0 never
            // scrolls a list that has no height yet.
            ClientSize = new Size(ClientSize.Width, 64 + (rows.Count > 0 ? rows.Count * 40 + 24 : 0));
            list.BeginUpdate(); list.Items.Clear();
            foreach (var r in rows) list.Items.Add(r);
            if (rows.Count > 0) list.SelectedIndex = 0;
            list.EndUpdate();
        }

        void DrawRow(object sender, DrawItemEventArgs e) {
            if (e.Index < 0 || e.Index >= rows.Count) return;
            Graphics g = e.Graphics; var b = e.Bounds;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (var bg = new SolidBrush(sel ? Sel : Paper)) g.FillRectangle(bg, b);

            var row = rows[e.Index];
            string main, sub;
            Image icon = null;
            if (row is Calc) { main = "= " + Logic.Format(((Calc)row).V); sub = "Enter で答えをコピー"; }
            else if (row is Web) { main = "🔍 「" + ((Web)row).Q + "」を Web で探す"; sub = "いつものブラウザで検索"; }
            else { var a = (Entry)row; main = a.Name; sub = a.Path.Contains("\\") ? a.Path : "Windows のアプリ";
                // Icons are fetched lazily on first paint and cached, so repainting does not call
                // the shell again.
                if (!icons.TryGetValue(a.Path, out icon)) { icon = Shell.Icon(a.Path, 32); icons[a.Path] = icon; } }
            if (icon != null) g.DrawImage(icon, b.X + 6, b.Y + 6, 28, 28);
            using (var f = new Font("Yu Gothic UI", 11F, row is Calc ? FontStyle.Bold : FontStyle.Regular))
                TextRenderer.DrawText(g, main, f, new Point(b.X + 42, b.Y + 2), Ink);
            using (var f = new Font("Yu Gothic UI", 8F))
                TextRenderer.DrawText(g, sub, f, new Rectangle(b.X + 42, b.Y + 22, b.Width - 50, 16), Color.Gray, TextFormatFlags.EndEllipsis);
        }

        void OnKey(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) { HideNow(); e.Handled = true; }
            else if (e.KeyCode == Keys.Down) { if (list.SelectedIndex < rows.Count - 1) list.SelectedIndex++; e.Handled = true; }
            else if (e.KeyCode == Keys.Up) { if (list.SelectedIndex > 0) list.SelectedIndex--; e.Handled = true; }
            else if (e.KeyCode == Keys.Return) { Go(list.SelectedIndex, e.Modifiers); e.Handled = e.SuppressKeyPress = true; }
        }

        void Go(int i, Keys mods) {
            // Index -1 (nothing selected) does nothing and does not hide.
            if (i < 0 || i >= rows.Count) return;
            var row = rows[i];
            try {
                if (row is Calc) { Clipboard.SetText(Logic.Format(((Calc)row).V).Replace(",", "")); }
                else if (row is Web) { Shell.Open("https://www.google.com/search?q=" + Uri.EscapeDataString(((Web)row).Q)); }
                else {
                    var a = (Entry)row;
                    // Ctrl+Enter opens Explorer with the file selected only when Path is an
                    // existing file; otherwise the app is launched.
                    if ((mods & Keys.Control) != 0 && File.Exists(a.Path)) Process.Start("explorer.exe", "/select,\"" + a.Path + "\"");
                    else Shell.Run(a);
                    // The count rises for both launch and reveal, only when nothing above threw;
                    // the whole table is rewritten each time.
                    a.Uses++; uses[a.Path] = a.Uses; SaveUses();
                }
            } catch (Exception) { }
            HideNow();
        }

        public void Toggle() {
            if (Visible) { HideNow(); return; }
            RefreshApps();
            // 前回の続けた式が残っていると、次の「Enter を打つだけ」が答えのコピーに化ける
            box.Text = "";
            // Clearing an already empty box raises no TextChanged, so rows are rebuilt explicitly;
            // this also sizes the form before it is positioned.
            UpdateRows();
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Centered horizontally on the working area of the screen under the cursor, a quarter
            // of its height from the top.
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + wa.Height / 4);
            Show(); Activate(); box.Focus();
        }

        /// <summary>語を入れて検索する（--demo 用）</summary>
        public void Query(string q) { box.Text = q; box.SelectionStart = q.Length; }

        /// <summary>
        /// The early return makes repeated calls, such as Esc followed by Deactivate, do nothing.
        /// </summary>
        void HideNow() { if (!Visible) return; Hide(); box.Text = ""; GC.Collect(); Program.Trim(); }

        // 使った回数
        void LoadUses() {
            try {
                // Each line is count, tab, path; lines with another field count or a non-integer
                // count are skipped, and a missing file leaves the table empty.
                foreach (var line in File.ReadAllLines(Path.Combine(Dir, "uses.txt"))) {
                    var tab = line.Split('\t');
                    int n;
                    if (tab.Length == 2 && int.TryParse(tab[0], out n)) uses[tab[1]] = n;
                }
            } catch (Exception) { }
        }
        void SaveUses() {
            try {
                Directory.CreateDirectory(Dir);
                // Only the 300 highest counts are written, though the in-memory table keeps all.
                File.WriteAllLines(Path.Combine(Dir, "uses.txt"),
                    uses.OrderByDescending(x => x.Value).Take(300).Select(x => x.Value + "\t" + x.Key));
            } catch (Exception) { }
        }

        const int CS_DROPSHADOW = 0x20000;
        protected override CreateParams CreateParams {
            // CS_DROPSHADOW gives the borderless window a system drop shadow.
            get { var cp = base.CreateParams; cp.ClassStyle |= CS_DROPSHADOW; return cp; }
        }
    }
}
