/*
 * Wraps user32 calls that let the program hear clipboard changes, register hotkeys, watch
 * foreground switches, read window classes and drive other windows with synthetic input. The input
 * helpers build arrays of INPUT records, each tagged keyboard or mouse, and hand each array to one
 * SendInput call so its events are queued together. ForceForeground and SetCursorPos place focus
 * and pointer, and the senders then act on whatever window has focus.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ClipGrid;

static class NativeMethods
{
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);

    [DllImport("user32.dll")]
    internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// An instance passed to SetWinEventHook must stay referenced for as long as the hook exists,
    /// because native code keeps only a function pointer to it.
    /// </summary>
    internal delegate void WinEventProc(
        IntPtr hook, uint ev, IntPtr hwnd, int obj, int child, uint thread, uint time);

    [DllImport("user32.dll")]
    internal static extern IntPtr SetWinEventHook(
        uint min, uint max, IntPtr mod, WinEventProc proc, uint pid, uint thread,
        uint flags);

    [DllImport("user32.dll")]
    internal static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint a, uint b, bool attach);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint n, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    internal static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr FindWindowEx(
        IntPtr parent, IntPtr after, string cls, string title);

    /// <summary>
    /// The window writes its reply into the StringBuilder, whose capacity must already fit that
    /// text; the int overload below serves numeric-only messages.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int SendMessage(IntPtr hwnd, int msg, int wp, StringBuilder lp);

    [DllImport("user32.dll")]
    internal static extern int SendMessage(IntPtr hwnd, int msg, int wp, int lp);

    /// <summary>
    /// Sent to a window registered through AddClipboardFormatListener whenever the clipboard
    /// content changes.
    /// </summary>
    internal const int WM_CLIPBOARDUPDATE = 0x031D;
    internal const int WM_HOTKEY = 0x0312;

    internal const uint MOD_ALT = 0x0001;
    internal const uint MOD_CONTROL = 0x0002;
    internal const uint MOD_SHIFT = 0x0004;
    /// <summary>
    /// Added to the modifier flags in RegisterHotKey so holding the keys yields one WM_HOTKEY
    /// instead of auto-repeats.
    /// </summary>
    internal const uint MOD_NOREPEAT = 0x4000;

    internal const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    /// <summary>
    /// Out-of-context hooks run their callback on the thread that set the hook, so that thread
    /// needs a running message loop.
    /// </summary>
    internal const uint WINEVENT_OUTOFCONTEXT = 0;

    /// <summary>
    /// Finds the thread owning the current foreground window and the thread owning hwnd; when they
    /// differ, the two input queues are joined only for the SetForegroundWindow call and then split
    /// again, because Windows lets a thread sharing input with the foreground take focus more
    /// readily. A zero thread id or the same thread uses a plain call.
    /// </summary>
    internal static void ForceForeground(IntPtr hwnd)
    {
        IntPtr current = GetForegroundWindow();
        uint wanted = GetWindowThreadProcessId(current, out _);
        uint self = GetWindowThreadProcessId(hwnd, out _);
        if (wanted != 0 && wanted != self)
        {
            AttachThreadInput(self, wanted, true);
            SetForegroundWindow(hwnd);
            AttachThreadInput(self, wanted, false);
        }
        else
        {
            SetForegroundWindow(hwnd);
        }
    }

    const uint INPUT_KEYBOARD = 1;
    const uint KEYEVENTF_KEYUP = 0x0002;
    const ushort VK_CONTROL = 0x11;
    const ushort VK_MENU = 0x12;
    const ushort VK_SHIFT = 0x10;
    const ushort VK_LWIN = 0x5B;

    /// <summary>
    /// Mirrors the Win32 INPUT record, a type tag (1 keyboard, 0 mouse) then the union;
    /// Marshal.SizeOf of it is passed to SendInput as the record size, so its layout must not
    /// change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct INPUT
    {
        public uint type;
        public InputUnion Union;
    }

    [StructLayout(LayoutKind.Explicit)]
    struct InputUnion
    {
        [FieldOffset(0)]public MOUSEINPUT Mouse;
        [FieldOffset(0)]public KEYBDINPUT Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    // Includes the mouse-union member so StructLayout matches Win32 size.
    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    const ushort VK_V = 0x56;
    const uint KEYEVENTF_UNICODE = 0x0004;

    /// <summary>
    /// Each UTF-16 code unit becomes a key-down and key-up carrying the character in wScan with no
    /// virtual key, so "ab" sends four inputs and arrives as characters whatever the keyboard
    /// layout. Characters beyond the BMP go out as their two surrogate units; an empty string sends
    /// zero inputs.
    /// </summary>
    internal static void TypeText(string text)
    {
        List<INPUT> build = new();
        foreach (char c in text)
        {
            build.Add(new INPUT
            {
                type = INPUT_KEYBOARD,
                Union = new InputUnion
                {
                    Keyboard = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE }
                }
            });
            build.Add(new INPUT
            {
                type = INPUT_KEYBOARD,
                Union = new InputUnion
                {
                    Keyboard = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE | KEYEVENTF_KEYUP }
                }
            });
        }
        INPUT[] inputs = build.ToArray();
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>
    /// Presses Ctrl, Alt and Shift in that order and releases them in reverse; Press(vk, ctrl:
    /// true, shift: true) sends Ctrl down, Shift down, key down, key up, Shift up, Ctrl up, six
    /// inputs.
    /// </summary>
    internal static void Press(ushort vk, bool ctrl = false, bool alt = false, bool shift = false)
    {
        List<INPUT> list = new();
        if (ctrl) list.Add(Key(VK_CONTROL, false));
        if (alt) list.Add(Key(VK_MENU, false));
        if (shift) list.Add(Key(VK_SHIFT, false));
        list.Add(Key(vk, false));
        list.Add(Key(vk, true));
        if (shift) list.Add(Key(VK_SHIFT, true));
        if (alt) list.Add(Key(VK_MENU, true));
        if (ctrl) list.Add(Key(VK_CONTROL, true));
        INPUT[] inputs = list.ToArray();
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    const uint MOUSEEVENTF_LEFTUP = 0x0004;

    /// <summary>
    /// Moves the cursor to screen point x,y, then sends left down and up with zero offsets and no
    /// move flag, so the click lands where the cursor now is.
    /// </summary>
    internal static void Click(int x, int y)
    {
        SetCursorPos(x, y);
        INPUT[] inputs =
        {
            new()
            {
                type = 0,
                Union = new InputUnion { Mouse = new MOUSEINPUT { dwFlags = MOUSEEVENTF_LEFTDOWN } }
            },
            new()
            {
                type = 0,
                Union = new InputUnion { Mouse = new MOUSEINPUT { dwFlags = MOUSEEVENTF_LEFTUP } }
            }
        };
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>
    /// Builds one virtual-key event with wScan 0 and flags either 0 for down or KEYEVENTF_KEYUP.
    /// </summary>
    static INPUT Key(ushort vk, bool up)
    {
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            Union = new InputUnion
            {
                Keyboard = new KEYBDINPUT { wVk = vk, dwFlags = up ? KEYEVENTF_KEYUP : 0u }
            }
        };
    }

    // Ctrl+V the current clipboard into the focused window/run field.
    // First releases any Alt, Shift or Win key the user is holding, so the
    // paste is not turned into another shortcut.
    internal static void SendPaste()
    {
        List<INPUT> list = new();
        foreach (ushort held in new ushort[] { VK_MENU, VK_SHIFT, VK_LWIN })
        {
            // The high bit is set while the key is down at call time; only such keys get a key-up,
            // and Ctrl is skipped because the paste presses it anyway.
            if ((GetAsyncKeyState(held) & 0x8000) != 0)
            {
                list.Add(Key(held, true));
            }
        }
        list.Add(Key(VK_CONTROL, false));
        list.Add(Key(VK_V, false));
        list.Add(Key(VK_V, true));
        list.Add(Key(VK_CONTROL, true));
        INPUT[] inputs = list.ToArray();
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }
}
