/*
 * Builds the app's dark main window from four tab pages (recent dictations, dictionary terms,
 * snippets, diagnostics log) under a header that shows the dictation state. The constructor builds
 * the pages, then subscribes to DictationService events, sending each update through UiThread.Post
 * so the status line, log and history list change from the service's notifications. The dictionary
 * and snippets boxes save their contents only when they lose focus, to Vocabulary.Terms and to a
 * snippets.tsv file. A close by the user only hides the form, so the service and its subscriptions
 * stay alive.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Pelnetix.Windows;

/// <summary>
/// The app's window: recent dictations, the dictionary, snippets and diagnostics.
///
/// Dark, with teal as its one accent.
/// </summary>
internal sealed class MainWindow : Form
{
    private static readonly Color Surface = Color.FromArgb(11, 31, 30);  // matches the Mac
    private static readonly Color Raised = Color.FromArgb(18, 44, 42);
    private static readonly Color Line = Color.FromArgb(29, 62, 59);
    private static readonly Color Teal = Color.FromArgb(20, 184, 166);
    private static readonly Color Ink = Color.FromArgb(230, 242, 241);
    private static readonly Color Muted = Color.FromArgb(138, 165, 163);

    private readonly DictationService _service;
    private readonly ListBox _log = new();
    private readonly Label _status = new();
    private readonly ListBox _historyList = new();
    private readonly TextBox _terms = new();
    private readonly TextBox _snips = new();

    public MainWindow(DictationService service)
    {
        _service = service;

        Text = "Pelnetix";
        Size = new Size(880, 600);
        MinimumSize = new Size(720, 480);
        BackColor = Surface;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 9.75f);
        StartPosition = FormStartPosition.CenterScreen;

        // The tabs fill the window; the header docks above them.
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Padding = new Point(16, 6),
        };
        tabs.TabPages.Add(BuildHome());
        tabs.TabPages.Add(BuildDictionary());
        tabs.TabPages.Add(BuildSnippets());
        tabs.TabPages.Add(BuildDiagnostics());
        Controls.Add(tabs);

        // Header chrome: mark + quiet status line on the surface.
        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Raised };
        header.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var d = new SolidBrush(Teal);
            e.Graphics.FillEllipse(d, 18, 16, 24, 24);
            using var glyph = new Pen(Surface, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The mark's centre (30, 28) is the centre of the 24-pixel circle drawn from (18, 16),
            // so the letter strokes sit inside it.
            float cx = 30, cy = 28;
            e.Graphics.DrawLine(glyph, cx - 3.6f, cy - 5.6f, cx - 3.6f, cy + 5.6f);
            e.Graphics.DrawLine(glyph, cx - 3.6f, cy - 5.6f, cx + 4.4f, cy - 5.6f);
            e.Graphics.DrawLine(glyph, cx - 3.6f, cy - 0.4f, cx + 2.4f, cy - 0.4f);
            // A one-pixel rule along the bottom edge of the header separates it from the tabs.
            using (var line = new Pen(Line))
                e.Graphics.DrawLine(line, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        // One status line beside the mark.
        _status.Text = "Starting…";
        _status.ForeColor = Muted;
        _status.AutoSize = true;
        // x = 54 puts the status text just right of the circle, which ends at x = 42.
        _status.Location = new Point(54, 20);
        header.Controls.Add(_status);
        Controls.Add(header);
        // WinForms docks controls from the back of the z-order forward, so sending the header back
        // lets it take its 56 pixels at the top first and the tabs fill what is left.
        header.SendToBack();

        // Force the handle now so InvokeRequired works before anything is shown.
        _ = Handle;

        _service.OnStateChanged += s => UiThread.Post(this, () =>
        {
            // Failed and any state not listed fall to the last arm, which shows the service's
            // LastError text or a fixed fallback when that is null.
            _status.Text = s switch
            {
                DictationService.State.Loading => "Loading the model…",
                DictationService.State.Idle => "Ready — hold Right Alt to dictate",
                DictationService.State.Recording => "Listening…",
                DictationService.State.Transcribing => "Transcribing…",
                _ => _service.LastError ?? "Not working",
            };
            // Only a failure changes the colour of the line.
            _status.ForeColor = s == DictationService.State.Failed ? Color.FromArgb(225, 91, 76) : Muted;
        });
        _service.OnLog += m => UiThread.Post(this, () =>
        {
            // Newest lines go on top; once the list passes 400 items the oldest are trimmed from
            // the bottom, so a 401st message drops exactly one line.
            _log.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {m}");
            while (_log.Items.Count > 400) _log.Items.RemoveAt(_log.Items.Count - 1);
        });
        // Every finished dictation rebuilds the whole list from History.Recent(200) rather than
        // adding one row.
        _service.OnDictation += (_, _) => UiThread.Post(this, LoadHistory);

        // Closing by the user only hides the window.
        FormClosing += (_, e) =>
        {
            // Other close reasons, such as Windows shutting down or the application exiting, are
            // left uncancelled so the form really closes.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
    }

    private TabPage BuildHome()
    {
        var page = Styled("Home");
        var title = new Label
        {
            Text = $"{History.WordsThisWeek():N0} words dictated this week",
            ForeColor = Ink,
            AutoSize = true,
            Location = new Point(16, 14),
            Font = new Font("Segoe UI", 12f),
        };
        _historyList.Dock = DockStyle.Fill;
        _historyList.BackColor = Raised;
        _historyList.ForeColor = Ink;
        _historyList.BorderStyle = BorderStyle.None;
        _historyList.IntegralHeight = false;
        _historyList.DoubleClick += (_, _) =>
        {
            // Double-clicking empty space or a blank row does nothing.
            if (_historyList.SelectedItem is not string s || s.Length == 0) return;
            try
            {
                // Each row is written by LoadHistory as a date-and-time prefix, two spaces, then
                // the text, and the prefix holds no double space, so everything after the first
                // double space is the dictated text, inner double spaces included.
                var text = s[(s.IndexOf("  ", StringComparison.Ordinal) + 2)..];
                Clipboard.SetText(text);
            }
            catch { }
        };

        // The top padding of 48 leaves room for the title label placed at y = 14.
        var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 48, 16, 16) };
        holder.Controls.Add(_historyList);
        page.Controls.Add(title);
        page.Controls.Add(holder);
        LoadHistory();
        return page;
    }

    private void LoadHistory()
    {
        _historyList.Items.Clear();
        foreach (var e in History.Recent(200))
            _historyList.Items.Add($"{e.At.ToLocalTime():dd MMM HH:mm}  {e.Text}");
    }

    private TabPage BuildDictionary()
    {
        var page = Styled("Dictionary");
        var note = new Label
        {
            Text = "Names and terms that are easy to mishear. One per line.",
            ForeColor = Muted,
            AutoSize = true,
            Location = new Point(16, 14),
        };
        _terms.Multiline = true;
        _terms.Dock = DockStyle.Fill;
        _terms.BackColor = Raised;
        _terms.ForeColor = Ink;
        _terms.BorderStyle = BorderStyle.None;
        _terms.ScrollBars = ScrollBars.Vertical;
        // Terms are shown one per line, the same layout the Leave handler reads back.
        _terms.Text = string.Join(Environment.NewLine, Vocabulary.Terms);
        _terms.Leave += (_, _) =>
            Vocabulary.Terms = _terms.Lines.Where(l => l.Trim().Length > 0).Select(l => l.Trim()).ToList();

        // DockStyle.Fill under a styled page puts the box behind the Label;
        // a Panel with padding gives both room.
        var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 44, 16, 16) };
        holder.Controls.Add(_terms);
        page.Controls.Add(note);
        page.Controls.Add(holder);
        return page;
    }

    private TabPage BuildSnippets()
    {
        var page = Styled("Snippets");
        var note = new Label
        {
            Text = "Say the trigger, get the expansion. One per line: trigger, then a tab, then the text.",
            ForeColor = Muted,
            AutoSize = true,
            Location = new Point(16, 14),
        };
        // The snippets live in the user's roaming application data folder, under
        // Pelnetix\snippets.tsv.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnetix", "snippets.tsv");
        _snips.Multiline = true;
        _snips.Dock = DockStyle.Fill;
        _snips.BackColor = Raised;
        _snips.ForeColor = Ink;
        _snips.BorderStyle = BorderStyle.None;
        _snips.ScrollBars = ScrollBars.Vertical;
        // AcceptsTab lets the Tab key type the separator between trigger and expansion instead of
        // moving focus.
        _snips.AcceptsTab = true;
        // With no file yet the box starts empty; the file is only created by the first save.
        _snips.Text = File.Exists(file) ? File.ReadAllText(file) : "";
        // The whole text is written when the box loses focus. If the write fails the user is told,
        // and the edits remain in the box.
        _snips.Leave += (_, _) =>
        {
            try
            {
                // Creates the Pelnetix folder on first save, since WriteAllText does not create
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The text is written exactly as typed; trigger and tab parsing is not done here.
                File.WriteAllText(file, _snips.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"The snippets could not be saved.\n\n{ex.Message}", "Pelnetix",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 44, 16, 16) };
        holder.Controls.Add(_snips);
        page.Controls.Add(note);
        page.Controls.Add(holder);
        return page;
    }

    private TabPage BuildDiagnostics()
    {
        var page = Styled("Diagnostics");
        // The log list is filled by the OnLog handler in the constructor, newest first.
        _log.Dock = DockStyle.Fill;
        _log.BackColor = Raised;
        _log.ForeColor = Muted;
        _log.BorderStyle = BorderStyle.None;
        _log.IntegralHeight = false;
        _log.Font = new Font("Consolas", 9f);
        var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        holder.Controls.Add(_log);
        page.Controls.Add(holder);
        return page;
    }

    /// <summary>
    /// Gives every tab page the window's dark surface and light text so the pages match the header
    /// and window.
    /// </summary>
    private static TabPage Styled(string title) => new(title)
    {
        BackColor = Surface,
        ForeColor = Ink,
    };
}
