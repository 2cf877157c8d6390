/*
 * Wraps the Windows shell for the launcher: Apps lists items of shell:AppsFolder through the
 * late-bound Shell.Application object, Run starts one through Explorer by its Path, Open hands a
 * URL to the default handler, and Icon renders an item's image through IShellItemImageFactory. The
 * Path from Apps is the key the other calls reuse; Run and Icon both prefix it with
 * "shell:AppsFolder\\".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ElsaRex
{
    /// <summary>shell:AppsFolder に並ぶアプリを出す。Run で開けるので exe の場所は要らない</summary>
    static class Shell {
        public static List<Entry> Apps() {
            var list = new List<Entry>();
            Type shellType;
            // Where COM activation is not supported (Mono), a class of the same name stands in.
            try { shellType = Type.GetTypeFromProgID("Shell.Application"); }
            catch (NotImplementedException) { shellType = Type.GetType("Shell.Application, Shell.Application", true); }
            object shell = Activator.CreateInstance(shellType);
            try {
                object folder = shellType.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { "shell:AppsFolder" });
                object items = folder.GetType().InvokeMember("Items", System.Reflection.BindingFlags.InvokeMethod, null, folder, null);
                foreach (object item in (System.Collections.IEnumerable)items) {
                    Type t = item.GetType();
                    string name = (string)t.InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, item, null);
                    string path = (string)t.InvokeMember("Path", System.Reflection.BindingFlags.GetProperty, null, item, null);
                    // Each item's COM reference is released as soon as its two properties are
                    // read, so a long list does not pile up references; IsComObject skips this for
                    // non-COM objects.
                    if (Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path)) continue;
                    // Document entries ending in .html, .chm or .txt, in any case, are left out of
                    // the app list.
                    if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
                        path.EndsWith(".chm", StringComparison.OrdinalIgnoreCase) ||
                        path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(new Entry { Name = name, Path = path });
                }
                if (Marshal.IsComObject(items)) Marshal.ReleaseComObject(items);
                if (Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
            } finally {
                // The shell object is released even if enumeration throws.
                if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
            }
            return list;
        }

        /// <summary>
        /// Explorer resolves the apps-folder name, so no exe path or PATH lookup is needed here.
        /// </summary>
        public static void Run(Entry e) { Process.Start("explorer.exe", "shell:AppsFolder\\" + e.Path); }

        /// <summary>URL をいつものブラウザで開く</summary>
        public static void Open(string url) {
            // Mono 6.6 to 6.12 find xdg-open for a URL but never start it, so it is started here.
            try { Process.Start(url); }
            catch (System.ComponentModel.Win32Exception) when (Type.GetType("Mono.Runtime") != null) { Process.Start("xdg-open", "\"" + url + "\""); }
        }

        /// <summary>アイコン。shell:AppsFolder のアイテムから画像を作る。取れなければ null</summary>
        public static Image Icon(string path, int px) {
            try {
                var id = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
                IShellItemImageFactory factory;
                // A nonzero HRESULT means the item or interface could not be created, so there is
                // no icon.
                if (SHCreateItemFromParsingName("shell:AppsFolder\\" + path, IntPtr.Zero, ref id, out factory) != 0) return null;
                IntPtr h; if (factory.GetImage(new Size(px, px), 5, out h) != 0) return null;
                // FromHbitmap copies the pixels, so the native bitmap is deleted right after to
                // free the GDI handle.
                var bmp = Image.FromHbitmap(h);
                DeleteObject(h);
                // Black is treated as the transparent color for drawing on the light rows.
                bmp.MakeTransparent(Color.Black);
                return bmp;
            } catch (Exception) { return null; }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHCreateItemFromParsingName")]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr bc, ref Guid riid, out IShellItemImageFactory item);

        /// <summary>
        /// Only GetImage is declared; PreserveSig returns the HRESULT instead of throwing, which
        /// Icon checks.
        /// </summary>
        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory {
            [PreserveSig] int GetImage(Size size, int flags, out IntPtr hbmp);
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr h);
    }
}
