/* Stand-in for the user32/kernel32 functions that src/Native.cs imports, for running under Mono
   on a system without Windows. It is not Windows: every function answers "nothing happened"
   (no msftedit, no hotkeys, no foreign windows, no synthetic keys, no rich-edit messages,
   PrintWindow fails). Only RegisterWindowMessage does real work: the same name gives the same
   message id, in the 0xC000..0xFFFF range Windows uses.
   A non-Windows build compiles this into libuser32.so next to Imlo.exe; kernel32.dll is mapped to
   it by stubs/Imlo.exe.config. */
#include <stdint.h>
#include <stddef.h>

typedef void *HWND;
typedef int BOOL;

BOOL RegisterHotKey(HWND h, int id, int mods, int vk) { return 0; }
BOOL UnregisterHotKey(HWND h, int id) { return 0; }
HWND GetForegroundWindow(void) { return NULL; }
int GetWindowThreadProcessId(HWND h, int *pid) { if (pid) *pid = 0; return 0; }
BOOL SetForegroundWindow(HWND h) { return 0; }
BOOL IsWindow(HWND h) { return 0; }
BOOL PrintWindow(HWND h, void *hdc, unsigned flags) { return 0; }
short GetAsyncKeyState(int vk) { return 0; }
void keybd_event(unsigned char vk, unsigned char scan, int flags, void *extra) { }
BOOL PostMessage(HWND h, int msg, void *w, void *l) { return 0; }
void *SendMessage(HWND h, int msg, void *w, void *l) { return NULL; }
void *LoadLibrary(const uint16_t *name) { return NULL; }
unsigned GetClipboardSequenceNumber(void) { return 0; }
BOOL ShowWindow(HWND h, int cmd) { return 0; }
BOOL IsIconic(HWND h) { return 0; }
BOOL DestroyIcon(void *icon) { return 0; }

/* Mono hands the name over as UTF-8. FNV-1a folds it into the registered-message range. */
int RegisterWindowMessage(const char *name)
{
    uint32_t h = 2166136261u;
    if (!name) return 0;
    for (; *name; name++) { h ^= (unsigned char)*name; h *= 16777619u; }
    return 0xC000 + (int)(h % 0x4000);
}
