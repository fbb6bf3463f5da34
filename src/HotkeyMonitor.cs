using System.Runtime.InteropServices;

namespace Pelnetix.Windows;

/// <summary>
/// Watches the keyboard for dictation gestures with a low-level keyboard hook,
/// because RegisterHotKey can never act on a key's *release*.
///
/// A low-level hook also sees raw key events, so Right Alt arrives as its own
/// vkCode even on layouts where Windows pairs it with a synthesised Left Ctrl.
/// </summary>
internal sealed class HotkeyMonitor : IDisposable
{
    /// <summary>
    /// The names the start and hold-end callbacks report, so a listener can tell which binding
    /// fired.
    /// </summary>
    public enum Action { PushToTalk, HandsFree }

    /// <summary>Whether a push-to-talk key is held, or double-tapped to leave it running.</summary>
    public enum Gesture { Hold, DoubleTap }

    /// <summary>Keys the hook can watch.</summary>
    public enum Key
    {
        RightAlt,
        LeftAlt,
        RightCtrl,
        RightShift,
        F5,
        F13,
        F14,
    }

    /// <param name="Enabled">A binding can be switched off without losing it.</param>
    public sealed record Binding(Key Key, Gesture Gesture, bool Enabled = true);

    /// <summary>
    /// Replaceable as a whole. Several actions may share a key as long as their gestures differ, as
    /// ActionFor looks up both gestures on one key.
    /// </summary>
    public Dictionary<Action, Binding> Bindings { get; set; } = new()
    {
        [Action.PushToTalk] = new Binding(Key.RightAlt, Gesture.Hold),
        [Action.HandsFree] = new Binding(Key.RightCtrl, Gesture.DoubleTap),
    };

    /// <summary>Raised when a bound key goes down.</summary>
    public Action<Action>? OnStart;

    /// <summary>Raised when a bound key is released, with how long it was held.</summary>
    public Action<Action, TimeSpan>? OnHoldEnd;

    /// <summary>Raised when Escape goes down.</summary>
    public System.Action? OnEscape;

    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104; // Alt shows up as SYS, never as plain keydown
    private const int WM_SYSKEYUP = 0x0105;
    private const int VK_ESCAPE = 0x1B;

    private nint _hook;
    private HookProc? _proc; // keep a reference or the GC collects the delegate mid-hook

    public bool Start()
    {
        // Unhooks any earlier hook first, so calling Start twice never leaves two hooks feeding
        // the same state.
        Stop();
        _proc = Callback;
        // A return of 0 means the hook was not installed. Start then reports false and no gestures
        // are seen.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        return _hook != 0;
    }

    public void Stop()
    {
        if (_hook != 0)
        {
            UnhookWindowsHookEx(_hook);
            _hook = 0;
        }

        // Without this, a key held while the hook was removed would stay in _down, and its next
        // press would be taken for auto-repeat and ignored.
        _down.Clear();
    }

    /// <summary>
    /// An unmapped key gives 0, which ActionFor and the binding check then compare against real
    /// vkCodes.
    /// </summary>
    private static int Vk(Key key) => key switch
    {
        Key.RightAlt => 0xA5,
        Key.LeftAlt => 0xA4,
        Key.RightCtrl => 0xA3,
        Key.RightShift => 0xA1,
        Key.F5 => 0x74,
        Key.F13 => 0x7C,
        Key.F14 => 0x7D,
        _ => 0,
    };

    /// <summary>
    /// When two enabled bindings share a key and gesture, the first one the dictionary enumerates
    /// wins.
    /// </summary>
    private Action? ActionFor(int vk, Gesture gesture)
    {
        foreach (var (action, binding) in Bindings)
        {
            if (binding.Enabled && Vk(binding.Key) == vk && binding.Gesture == gesture)
                return action;
        }
        return null;
    }

    // How long a press counts as a tap rather than a hold.
    public TimeSpan TapThreshold { get; set; } = TimeSpan.FromMilliseconds(250);

    // Two taps of the same key within this window count as a double-tap.
    public TimeSpan DoubleTapWindow { get; set; } = TimeSpan.FromMilliseconds(350);

    private readonly HashSet<int> _down = new();
    private readonly Dictionary<int, DateTime> _pressedAt = new();
    private readonly Dictionary<int, DateTime> _lastTapEnded = new();

    private nint Callback(int code, nint wParam, nint lParam)
    {
        // A negative code must be passed on untouched without reading lParam.
        if (code < 0)
            return CallNextHookEx(_hook, code, wParam, lParam);

        var kb = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
        int msg = (int)wParam;
        bool down = msg is WM_KEYDOWN or WM_SYSKEYDOWN;
        bool up = msg is WM_KEYUP or WM_SYSKEYUP;

        int vk = kb.vkCode;

        // Escape is reported but still passed on, so other windows keep receiving it.
        if (vk == VK_ESCAPE && down)
        {
            OnEscape?.Invoke();
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        // Keys with no enabled binding leave the tap and press state untouched.
        bool ours = Bindings.Values.Any(b => b.Enabled && Vk(b.Key) == vk);
        if (!ours)
            return CallNextHookEx(_hook, code, wParam, lParam);

        var now = DateTime.UtcNow;

        // Auto-repeat keeps arriving while a key is held, so only react to the first
        // keydown and to the keyup. _down tracks which keys we saw go down ourselves.
        if (down && !_down.Contains(vk))
        {
            _down.Add(vk);

            // Only a press whose previous release was a tap, ended at most DoubleTapWindow ago,
            // counts. For example, a tap released at 0 ms and a press at 300 ms is a double-tap; a
            // press at 400 ms is not.
            bool doubleTapped = _lastTapEnded.TryGetValue(vk, out var ended)
                && now - ended <= DoubleTapWindow;

            _pressedAt[vk] = now;
            // Clearing the tap here means a third quick tap starts a fresh sequence instead of
            // chaining another double-tap.
            _lastTapEnded.Remove(vk);

            // A double-tap uses the key's double-tap action if it has one; otherwise
            // it is the key's hold action.
            var action = doubleTapped ? ActionFor(vk, Gesture.DoubleTap) : null;
            action ??= ActionFor(vk, Gesture.Hold);

            if (action is not null)
                OnStart?.Invoke(action.Value);
        }
        else if (up && _down.Contains(vk))
        {
            _down.Remove(vk);

            // Without a recorded press time, the hold counts as zero.
            var held = now - (_pressedAt.TryGetValue(vk, out var at) ? at : now);

            // A hold of TapThreshold or longer erases the tap record, so a long press followed by
            // a quick one never counts as a double-tap.
            if (held < TapThreshold)
                _lastTapEnded[vk] = now;
            else
                _lastTapEnded.Remove(vk);

            // Every release of a key with a hold binding reports OnHoldEnd, including releases
            // after a double-tap start. Listeners use held to tell these apart.
            var action = ActionFor(vk, Gesture.Hold);
            if (action is not null)
                OnHoldEnd?.Invoke(action.Value, held);
        }

        // Bound keys are observed, never swallowed, so they still reach the focused application.
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        Stop();
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public int vkCode;
        public int scanCode;
        public int flags;
        public int time;
        public nint dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc fn, nint module, uint thread);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern nint GetModuleHandle(string? name);
}
