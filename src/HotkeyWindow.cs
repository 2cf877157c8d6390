/*
 * Hidden native window that gives RegisterHotKey a handle; each hotkey message (0x0312) calls
 * OnHotkey before default handling.
 */
using System;
using System.Windows.Forms;

namespace ElsaRex
{
    /// <summary>ホットキーを受け取る窓</summary>
    class HotkeyWindow : NativeWindow {
        public Action OnHotkey;
        public HotkeyWindow() { CreateHandle(new CreateParams { Caption = "" }); }
        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x0312 && OnHotkey != null) OnHotkey();
            base.WndProc(ref m);
        }
    }
}
