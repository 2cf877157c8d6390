/* Stand-in for Windows' user32.dll, built as libuser32.so for Mono (found through LD_LIBRARY_PATH).
   Only the two calls that the launcher cannot do without. This desktop has no global hotkeys, so
   registration is always refused and the launcher takes its own fallback (the tray click). */
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 0; }
int UnregisterHotKey(void *window, int id) { return 0; }
