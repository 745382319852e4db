/* Stand-in for Windows' user32.dll and dwmapi.dll on this machine: only the functions that
   NativeMethods and ValnovikNative import. It returns neutral values (no foreground window,
   success); no clipboard or hotkey message ever comes from it. SendInput writes one line to stderr
   so a run can see that a paste was sent. App.config maps both DLL names to this library. */
#include <stdint.h>
#include <stdio.h>

typedef int BOOL;
typedef void *HWND;

BOOL AddClipboardFormatListener(HWND h) { return 1; }
BOOL RemoveClipboardFormatListener(HWND h) { return 1; }
uint32_t GetClipboardSequenceNumber(void) { return 0; }
BOOL RegisterHotKey(HWND h, int id, uint32_t mods, uint32_t vk) { return 1; }
BOOL UnregisterHotKey(HWND h, int id) { return 1; }
HWND GetForegroundWindow(void) { return 0; }
BOOL SetForegroundWindow(HWND h) { return 1; }
void *SetWinEventHook(uint32_t min, uint32_t max, void *mod, void *proc, uint32_t pid,
    uint32_t thread, uint32_t flags) { return (void *)1; }
BOOL UnhookWinEvent(void *hook) { return 1; }
int GetClassName(HWND h, uint16_t *name, int max) { if (max > 0) name[0] = 0; return 0; }
uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid) { if (pid) *pid = 0; return 0; }
BOOL AttachThreadInput(uint32_t a, uint32_t b, BOOL attach) { return 1; }
short GetAsyncKeyState(int vk) { return 0; }
BOOL SetCursorPos(int x, int y) { return 1; }
HWND FindWindowEx(HWND parent, HWND after, const uint16_t *cls, const uint16_t *title) { return 0; }
intptr_t SendMessage(HWND h, int msg, intptr_t wp, intptr_t lp) { return 0; }

uint32_t SendInput(uint32_t n, void *inputs, int size)
{
    fprintf(stderr, "SendInput: %u inputs\n", n);
    fflush(stderr);
    return n;
}

int DwmSetWindowAttribute(HWND h, uint32_t attr, const void *value, uint32_t size) { return 0; }
