using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Pelnetix.Windows;

/// <summary>
/// The dictation itself: HotkeyMonitor's gestures and the orb start and end a recording from the
/// microphone, whisper transcribes it with the dictionary as its prompt, the snippets are expanded
/// and the text is typed into the focused window.
///
/// Recording, transcribing and typing run on a thread of their own, so the events they raise arrive
/// off the UI thread.
/// </summary>
internal sealed class DictationService : IDisposable
{
    public enum State { Loading, Idle, Recording, Transcribing, Failed }

    public Action<State>? OnStateChanged;

    /// <summary>Raised with each step and each error, for Diagnostics.</summary>
    public Action<string>? OnLog;

    /// <summary>Raised with the text that was typed and the process name of the app it went to.</summary>
    public Action<string, string>? OnDictation;

    /// <summary>Raised when the model can't be loaded, with the message that LastError holds.</summary>
    public Action<string>? OnFatal;

    public string? LastError { get; private set; }

    /// <summary>The microphone's level in dB: -80 when silent or not recording.</summary>
    public float Level => _recording ? _level : -80;

    private const int Rate = 16000;        // whisper takes 16 kHz mono
    private const int BufferBytes = 1600;  // 50 ms of 16-bit samples, so the level follows the voice

    private readonly HotkeyMonitor _hotkeys = new();
    private readonly object _gate = new();
    private Whisper? _whisper;
    private volatile State _state = State.Loading;
    private volatile bool _recording;
    private bool _handsFree;
    private bool _discard;
    private volatile float _level = -80;

    /// <summary>
    /// Installs the keyboard hook on the calling thread, which must run a message loop, and loads
    /// the model off it.
    /// </summary>
    public void Start(string modelPath)
    {
        SetState(State.Loading);
        _hotkeys.OnStart = KeyDown;
        _hotkeys.OnHoldEnd = KeyUp;
        _hotkeys.OnEscape = Discard;
        if (!_hotkeys.Start())
            Log("The keyboard hook could not be installed; the floating mark still starts a dictation.");

        Task.Run(() =>
        {
            var clock = Stopwatch.StartNew();
            _whisper = Whisper.Load(modelPath, out string error);
            if (_whisper is null)
            {
                LastError = error;
                Log(error);
                SetState(State.Failed);
                OnFatal?.Invoke(error);
                return;
            }
            Log($"Model loaded from {modelPath} in {clock.Elapsed.TotalSeconds:0.0} s.");
            SetState(State.Idle);
        });
    }

    /// <summary>A tap on the orb: starts a recording, or ends the one that is running.</summary>
    public void Toggle()
    {
        lock (_gate)
        {
            if (_state == State.Idle) Begin(handsFree: true);
            else Finish();
        }
    }

    private void KeyDown(HotkeyMonitor.Action action)
    {
        bool handsFree = action == HotkeyMonitor.Action.HandsFree;
        lock (_gate)
        {
            if (_state == State.Idle) Begin(handsFree);
            // A double-tap ends a hands-free recording; one that a press began carries on hands-free.
            else if (handsFree && _handsFree) Finish();
            else if (handsFree) _handsFree = true;
        }
    }

    private void KeyUp(HotkeyMonitor.Action action, TimeSpan held)
    {
        // A release shorter than TapThreshold is a tap, not the end of a hold: the recording goes on.
        lock (_gate)
            if (!_handsFree && held >= _hotkeys.TapThreshold) Finish();
    }

    /// <summary>Escape: the recording is dropped unheard.</summary>
    private void Discard()
    {
        lock (_gate)
        {
            if (!_recording) return;
            _discard = true;
            _recording = false;
        }
    }

    private void Begin(bool handsFree)
    {
        _handsFree = handsFree;
        _discard = false;
        _level = -80;
        _recording = true;
        SetState(State.Recording);
        Log(handsFree ? "Recording, hands-free." : "Recording.");
        new Thread(Record) { IsBackground = true, Name = "Pelnetix dictation" }.Start();
    }

    private void Finish()
    {
        if (!_recording) return;
        _recording = false;
        SetState(State.Transcribing);
    }

    private void Record()
    {
        var pcm = new List<short>();
        try
        {
            Listen(pcm);
        }
        catch (Exception e)
        {
            Log($"The microphone failed: {e.Message}");
            _recording = false;
            SetState(State.Idle);
            return;
        }
        if (_discard)
        {
            Log("Recording discarded.");
            SetState(State.Idle);
            return;
        }
        Transcribe(pcm);
    }

    /// <summary>Records into pcm until the recording ends, through winmm's waveIn.</summary>
    private void Listen(List<short> pcm)
    {
        var format = new WaveFormat
        {
            wFormatTag = 1, nChannels = 1, nSamplesPerSec = Rate, nAvgBytesPerSec = Rate * 2,
            nBlockAlign = 2, wBitsPerSample = 16,
        };
        int rc = waveInOpen(out nint wave, WAVE_MAPPER, ref format, 0, 0, 0);
        if (rc != 0) throw new IOException($"waveInOpen returned {rc}; is a microphone connected?");

        int size = Marshal.SizeOf<WaveHdr>();
        var headers = new List<nint>();
        try
        {
            // Four buffers queued at a time; each is taken as the driver fills it and queued again.
            for (int i = 0; i < 4; i++)
            {
                nint h = Marshal.AllocHGlobal(size + BufferBytes);
                headers.Add(h);
                Marshal.StructureToPtr(new WaveHdr { lpData = h + size, dwBufferLength = BufferBytes }, h, false);
                waveInPrepareHeader(wave, h, size);
                waveInAddBuffer(wave, h, size);
            }
            waveInStart(wave);
            while (_recording)
            {
                foreach (nint h in headers) Take(wave, h, size, pcm, requeue: true);
                Thread.Sleep(10);
            }
            // Reset hands back the buffers still queued, with what they hold so far.
            waveInReset(wave);
            foreach (nint h in headers) Take(wave, h, size, pcm, requeue: false);
        }
        finally
        {
            foreach (nint h in headers)
            {
                waveInUnprepareHeader(wave, h, size);
                Marshal.FreeHGlobal(h);
            }
            waveInClose(wave);
        }
    }

    private void Take(nint wave, nint h, int size, List<short> pcm, bool requeue)
    {
        var header = Marshal.PtrToStructure<WaveHdr>(h);
        if ((header.dwFlags & WHDR_DONE) == 0) return;
        var samples = new short[header.dwBytesRecorded / 2];
        Marshal.Copy(header.lpData, samples, 0, samples.Length);
        pcm.AddRange(samples);
        if (samples.Length > 0)
        {
            // The RMS level in dB below full scale, floored at -80 for silence.
            double rms = Math.Sqrt(samples.Average(s => (double)s * s)) / 32768;
            _level = (float)Math.Max(-80, 20 * Math.Log10(rms));
        }
        if (requeue) waveInAddBuffer(wave, h, size);
    }

    private void Transcribe(List<short> pcm)
    {
        try
        {
            Log($"Heard {pcm.Count / (double)Rate:0.0} s.");
            var whisper = _whisper!;
            whisper.VocabularyPrompt = string.Join(", ", Vocabulary.Terms);
            var (text, confidence) = whisper.Transcribe(pcm.Select(s => s / 32768f).ToArray());
            if (text.Length == 0)
            {
                Log("Nothing was heard.");
                return;
            }
            Log($"Transcribed with confidence {confidence:0.00}.");

            text = ExpandSnippets(text);
            string app = ForegroundApp();
            uint typed = Type(text);
            Log($"Typed {typed / 2} of {text.Length} characters into {app}.");
            OnDictation?.Invoke(text, app);
        }
        catch (Exception e)
        {
            Log($"The dictation failed: {e.Message}");
        }
        finally
        {
            SetState(State.Idle);
        }
    }

    /// <summary>
    /// Each trigger in the Snippets tab's file (a line each: trigger, tab, expansion), spoken in any
    /// case, becomes its expansion.
    /// </summary>
    private static string ExpandSnippets(string text)
    {
        string file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnetix", "snippets.tsv");
        if (!File.Exists(file)) return text;
        foreach (string line in File.ReadAllLines(file))
        {
            int tab = line.IndexOf('\t');
            string trigger = tab < 0 ? "" : line[..tab].Trim();
            if (trigger.Length == 0) continue;
            string expansion = line[(tab + 1)..];
            text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(trigger)}(?!\w)", _ => expansion,
                RegexOptions.IgnoreCase);
        }
        return text;
    }

    private static string ForegroundApp()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        try { return Process.GetProcessById((int)pid).ProcessName; }
        catch (ArgumentException) { return "unknown"; }
    }

    /// <summary>Types text into the focused window as Unicode keystrokes; returns the events sent.</summary>
    private static uint Type(string text)
    {
        var inputs = new Input[text.Length * 2];
        for (int i = 0; i < text.Length; i++)
        {
            inputs[2 * i] = new Input { type = INPUT_KEYBOARD, wScan = text[i], dwFlags = KEYEVENTF_UNICODE };
            inputs[2 * i + 1] = inputs[2 * i] with { dwFlags = KEYEVENTF_UNICODE | KEYEVENTF_KEYUP };
        }
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
    }

    private void SetState(State s)
    {
        _state = s;
        OnStateChanged?.Invoke(s);
    }

    private void Log(string message) => OnLog?.Invoke(message);

    public void Dispose()
    {
        _hotkeys.Dispose();
        Discard();
        _whisper?.Dispose();
    }

    private const uint WAVE_MAPPER = 0xFFFFFFFF;
    private const int WHDR_DONE = 0x1;
    private const int INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x2;
    private const uint KEYEVENTF_UNICODE = 0x4;

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public nint lpData;
        public int dwBufferLength;
        public int dwBytesRecorded;
        public nint dwUser;
        public int dwFlags;
        public int dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    /// <summary>INPUT with its KEYBDINPUT, at the offsets and size of 64-bit Windows.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)] public int type;
        [FieldOffset(8)] public ushort wVk;
        [FieldOffset(10)] public ushort wScan;
        [FieldOffset(12)] public uint dwFlags;
        [FieldOffset(16)] public uint time;
        [FieldOffset(24)] public nint dwExtraInfo;
    }

    [DllImport("winmm.dll")]
    private static extern int waveInOpen(out nint wave, uint device, ref WaveFormat format, nint callback, nint instance, int flags);

    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(nint wave, nint header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(nint wave, nint header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(nint wave, nint header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInStart(nint wave);

    [DllImport("winmm.dll")]
    private static extern int waveInReset(nint wave);

    [DllImport("winmm.dll")]
    private static extern int waveInClose(nint wave);

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}
