/*
 * Runs a single-instance tray dictation app. Main takes a named mutex, finds a speech model file,
 * then builds a DictationService, a floating OrbWindow, the main window and a tray icon, and wires
 * them together with callbacks. It then runs a message loop with no main form until Quit calls
 * Application.Exit. The orb polls the service's level on its own timer and receives state changes
 * through UiThread.Post, which moves the update onto the orb's thread and drops it once the orb is
 * gone. Tapping the orb toggles dictation, right-clicking it opens the tray menu at the cursor,
 * and a left drag moves it.
 */
using System.Runtime.InteropServices;

namespace Pelnetix.Windows;

/// <summary>
/// Borderless 64 by 64 topmost overlay that paints a status disc; the magenta background is the
/// transparency key, so only the painted shapes show on screen.
/// </summary>
sealed class OrbWindow : Form {
    private static readonly Color Teal = Color.FromArgb(20, 184, 166);
    private static readonly Color Ink = Color.FromArgb(11, 31, 30);

    /// <summary>
    /// Together with WS_EX_NOACTIVATE below, showing or clicking the orb leaves keyboard focus with
    /// the window the user was working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams {
        get {
            CreateParams p = base.CreateParams;
            p.ExStyle |= 0x08000000;        // WS_EX_NOACTIVATE
            // Keeps the orb out of the taskbar and the Alt+Tab list.
            p.ExStyle |= 0x00000080;        // WS_EX_TOOLWINDOW
            return p;
        }
    }

    private float _phase;
    /// <summary>
    /// Callbacks set by Program; null means the gesture does nothing. LevelSource is polled every
    /// tick, and its value overrides anything passed to SetLevel.
    /// </summary>
    public Action? OnTap;
    public Action<Point>? OnMenu;
    public Func<float>? LevelSource;

    public OrbWindow() {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        Size = new Size(64, 64);
        BackColor = Color.Magenta;
        TransparencyKey = Color.Magenta;
        DoubleBuffered = true;
        StartPosition = FormStartPosition.Manual;
        Rectangle wa = Screen.PrimaryScreen!.WorkingArea;
        // Starts 96 px in from the right and bottom of the primary screen's work area, which
        // leaves a 32 px gap beside the 64 px window.
        Location = new Point(wa.Right - 96, wa.Bottom - 96);

        // Runs at about 30 frames a second; the phase always advances, but repainting happens only
        // while recording or transcribing, so an idle orb costs no redraws. It wraps at 710, a whole
        // number of ring cycles and, to 0.0002 rad, of pulse cycles (3 * 710 ~ 339 * 2pi), so it
        // never grows past where a float step of 0.06 is lost.
        _tick.Tick += (_, _) => {
            _phase = (_phase + 0.06f) % 710f;
            if (LevelSource is not null) _level = LevelSource();
            if (_state is DictationService.State.Recording or DictationService.State.Transcribing)
                Invalidate();
        };
        _tick.Start();

        // This handler is subscribed before the one that clears _dragFrom, so it still sees _moved
        // from the drag; a press that moved less than 4 px counts as a tap.
        MouseUp += (_, e) => {
            if (e.Button == MouseButtons.Left && !_moved) OnTap?.Invoke();
            else if (e.Button == MouseButtons.Right) OnMenu?.Invoke(PointToScreen(e.Location));
        };
        MouseDown += (_, e) => {
            if (e.Button != MouseButtons.Left) return;
            // _moved resets on each left press, not on release, so the tap check reads the value
            // from the drag that just finished.
            _dragFrom = e.Location; _moved = false;
        };
        MouseMove += (_, e) => {
            if (_dragFrom is not { } s || e.Button != MouseButtons.Left) return;
            int dx = e.X - s.X, dy = e.Y - s.Y;
            // Dead zone: the drag starts only once total movement (dx plus dy) reaches 4 px. For
            // example, dx 2 and dy 1 sum to 3 and do nothing; once the drag has started, every
            // move applies.
            if (!_moved && Math.Abs(dx) + Math.Abs(dy) < 4) return;
            _moved = true;
            // e.Location is relative to the window, which itself moves, so the offset from the
            // press point is the step to apply each time rather than a running total.
            Location = new Point(Location.X + dx, Location.Y + dy);
        };
        // Clears the press point so moves with no left press behind them are ignored.
        MouseUp += (_, _) => _dragFrom = null;
    }

    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 33 };
    private Point? _dragFrom;
    private bool _moved;
    private DictationService.State _state = DictationService.State.Idle;
    /// <summary>
    /// At -80 dB the rings start at their quiet size until the first level arrives.
    /// </summary>
    private float _level = -80;

    /// <summary>
    /// Invalidates once so that Idle and Failed, which the timer never repaints, still show their
    /// new colour.
    /// </summary>
    public void SetState(DictationService.State s) { _state = s; Invalidate(); }
    public void SetLevel(float db) => _level = db;

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        PointF c = new(Width / 2f, Height / 2f);

        if (_state == DictationService.State.Recording) {
            // Maps decibels to 0..1: -55 dB or below gives 0 and -10 dB or above gives 1. For
            // example, -32.5 dB gives 22.5 / 45 = 0.5.
            float loud = Math.Clamp((_level + 55) / 45f, 0f, 1f);
            for (int k = 0; k < 2; k++) {
                // Two rings half a cycle apart; p is each ring's 0..1 progress, and a full cycle
                // takes about 17 ticks at 0.06 per tick.
                float p = (_phase + k * 0.5f) % 1f;
                // The radius grows from 16, just outside the 15 px disc, to 28 when quiet or 38 at
                // full loudness, while alpha fades from 90 toward 0. Above p of about 0.989 the
                // alpha truncates to 0 and the ring is skipped.
                float r = 16 + p * (12 + loud * 10);
                int a = (int)(90 * (1 - p));
                if (a <= 0) continue;
                using Pen pen = new(Color.FromArgb(a, Teal), 2f);
                g.DrawEllipse(pen, c.X - r, c.Y - r, r * 2, r * 2);
            }
        }

        bool busy = _state == DictationService.State.Transcribing;
        // Recording and Transcribing both fall through to Teal; only Transcribing is dimmed below.
        Color fill = _state switch {
            DictationService.State.Idle => Color.FromArgb(90, 107, 106),
            DictationService.State.Failed => Color.FromArgb(225, 91, 76),
            _ => Teal
        };
        if (busy) {
            // Scales brightness between 0.5 and 1.0. At 0.18 rad per tick, the pulse repeats about
            // every 35 ticks, roughly 1.15 s.
            float pulse = 0.75f + 0.25f * MathF.Sin(_phase * 3f);
            fill = Color.FromArgb((int)(fill.R * pulse), (int)(fill.G * pulse), (int)(fill.B * pulse));
        }

        using SolidBrush brush = new(fill);
        g.FillEllipse(brush, c.X - 15, c.Y - 15, 30, 30);

        using Pen mark = new(Ink, 2.6f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // Three round-capped strokes over the disc: a stem from 7 px above to 7 px below centre, a
        // top bar running right, and a shorter middle bar.
        g.DrawLine(mark, c.X - 4.5f, c.Y - 7f, c.X - 4.5f, c.Y + 7f);
        g.DrawLine(mark, c.X - 4.5f, c.Y - 7f, c.X + 5.5f, c.Y - 7f);
        g.DrawLine(mark, c.X - 4.5f, c.Y - 0.5f, c.X + 3f, c.Y - 0.5f);
    }

    protected override void Dispose(bool disposing) {
        // The timer keeps ticking and touching the window until it is disposed, so it is released
        // together with the form.
        if (disposing) _tick.Dispose();
        base.Dispose(disposing);
    }
}

static class Program {
    /// <summary>
    /// Shared by the lambdas wired in Main; they are null only until Main assigns them.
    /// </summary>
    private static DictationService? _service;
    private static OrbWindow? _orb;
    private static MainWindow? _window;
    private static NotifyIcon? _tray;
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);

    [STAThread]
    static void Main() {
        using Mutex single = new(true, "Pelnetix.SingleInstance", out bool created);
        // created is false when another process already holds this name. The using keeps the mutex
        // alive until Application.Run returns.
        if (!created) {
            MessageBox.Show("Pelnetix is already running — look for the mark in the system tray.", "Pelnetix",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Hooked before any window exists, so a crash during setup is also reported.
        Application.ThreadException += (_, e) => Fatal(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Fatal(e.ExceptionObject as Exception);

        ApplicationConfiguration.Initialize();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

        // Without a model, nothing is created: an error is shown and Main returns before any
        // window or tray icon exists.
        string? model = ResolveModel();
        if (model is null) {
            MessageBox.Show(
                "No speech model found.\n\nExpected ggml-base.en.bin in the models folder next to Pelnetix.exe.",
                "Pelnetix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _service = new DictationService();
        // Subscribed before MainWindow's handler, which reloads the list, so the entry is there first.
        _service.OnDictation += (text, app) => History.Add(new Entry(DateTime.UtcNow, text, app, 0));
        _orb = new OrbWindow();
        _window = new MainWindow(_service);
        // Post moves the update onto the orb's thread when needed and drops it if the orb has no
        // handle or is disposed.
        _service.OnStateChanged += s => UiThread.Post(_orb, () => _orb.SetState(s));
        _orb.OnTap = () => _service.Toggle();
        // Reuses the tray's own context menu, shown at the screen point OrbWindow computed from
        // the right-click.
        _orb.OnMenu = where => _tray?.ContextMenuStrip?.Show(where);
        _orb.LevelSource = () => _service.Level;

        _tray = new NotifyIcon {
            Icon = BuildIcon(),
            Text = "Pelnetix",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        _tray.DoubleClick += (_, _) => Show();

        // Showing the orb creates its handle; until then Post discards state updates, which is why
        // this comes before Start.
        _orb.Show();

        // Subscribed before Start, so a failure the service reports from then on reaches the user
        // as a message box.
        _service.OnFatal += why => UiThread.Post(_orb, () =>
            MessageBox.Show(why, "Pelnetix", MessageBoxButtons.OK, MessageBoxIcon.Error));
        _service.Start(model);

        // Run has no main form, so the loop ends only through Application.Exit, which the Quit
        // item calls; the tray icon is hidden first so it does not linger after exit.
        Application.ApplicationExit += (_, _) => { _tray.Visible = false; _service.Dispose(); };
        Application.Run();
    }

    private static void Fatal(Exception? e) {
        try {
            // The empty catch swallows any failure of the message box itself, so the handler never
            // throws on top of the crash.
            MessageBox.Show(e?.ToString() ?? "Unknown error", "Pelnetix stopped",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        } catch { }
    }

    private static void Show() {
        if (_window is null) return;
        _window.Show();
        // Restores the window if it was minimized, then brings it to the front.
        _window.WindowState = FormWindowState.Normal;
        _window.Activate();
    }

    private static ContextMenuStrip BuildMenu() {
        ContextMenuStrip menu = new();
        menu.BackColor = Color.FromArgb(18, 44, 42);
        menu.ForeColor = Color.FromArgb(230, 242, 241);
        menu.RenderMode = ToolStripRenderMode.System;
        menu.Items.Add("Open Pelnetix", null, (_, _) => Show());
        menu.Items.Add(new ToolStripSeparator());
        // CheckOnClick flips Checked before Click handlers run, so the handler applies the new
        // state to the orb.
        var orbItem = new ToolStripMenuItem("Show the floating mark") { Checked = true, CheckOnClick = true };
        orbItem.Click += (_, _) => { if (_orb is not null) _orb.Visible = orbItem.Checked; };
        menu.Items.Add(orbItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => Application.Exit());
        return menu;
    }

    /// <summary>
    /// Draws the same disc colours and stem mark as OrbWindow, scaled to 32 px.
    /// </summary>
    private static Icon BuildIcon() {
        using Bitmap bmp = new(32, 32);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using SolidBrush b = new(Color.FromArgb(20, 184, 166));
            g.FillEllipse(b, 2, 2, 28, 28);
            using Pen p = new(Color.FromArgb(11, 31, 30), 2.8f) {
                StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            g.DrawLine(p, 12.5f, 9, 12.5f, 23);
            g.DrawLine(p, 12.5f, 9, 22.5f, 9);
            g.DrawLine(p, 12.5f, 15.5f, 20, 15.5f);
        }
        // GetHicon returns an unmanaged handle that Icon.FromHandle does not take ownership of.
        // Cloning yields an Icon independent of that handle, so the handle can be destroyed in
        // finally.
        IntPtr handle = bmp.GetHicon();
        try {
            using Icon shared = Icon.FromHandle(handle);
            return (Icon)shared.Clone();
        } finally {
            DestroyIcon(handle);
        }
    }

    private static string? ResolveModel() {
        string dir = AppContext.BaseDirectory;
        string[] paths = [
            Path.Combine(dir, "models", "ggml-base.en.bin"),
            Path.Combine(dir, "ggml-base.en.bin"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnetix", "models", "ggml-base.en.bin")
        ];
        // Returns the first path that exists, in this order: the models folder beside the exe, the
        // exe's own folder, then the user's roaming AppData. Returns null if none exists.
        return paths.FirstOrDefault(File.Exists);
    }
}

static class UiThread {
    public static void Post(this Control c, Action a) {
        // Drops the action when the control is disposed or has no handle yet, since BeginInvoke
        // needs a handle.
        if (c.IsDisposed || !c.IsHandleCreated) return;
        // BeginInvoke queues the action without waiting, while on the UI thread it runs at once.
        // The catches cover the control being disposed between the check and the call.
        try { if (c.InvokeRequired) c.BeginInvoke(a); else a(); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }
}
