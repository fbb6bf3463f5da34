/*
 * These tests run Pelnetix end to end. One starts the executable under mono twice, first with no
 * model and then with a copied model, dictates by holding Right Alt in the shared terminal
 * fixture, and checks the typed text and the new History entry. The other builds a MainWindow
 * around a DictationService, calls the service's callbacks directly, and reads private fields
 * through reflection to check the tabs, status line, log and saved dictionary and snippets. Both
 * call Desktop.FreshAppData before touching any stored state.
 */
using System.Reflection;
using Pelnetix.Windows;

namespace Pelnetix.Tests;

public class ProgramTests(Terminal terminal) : IClassFixture<Terminal>
{
    [Fact]
    public void Pelnetix_starts_on_the_model_it_finds_and_keeps_what_it_typed_in_the_history()
    {
        string appData = Desktop.FreshAppData();
        string exe = Path.Combine(AppContext.BaseDirectory, "Pelnetix.exe");

        // No model anywhere: the message, in a window of its own.
        using (var noModel = Desktop.Start("mono", exe))
        {
            // With no models folder, a visible window titled exactly Pelnetix must appear, and
            // this process is killed before the next launch.
            Assert.True(Desktop.Xdotool("search --sync --onlyvisible --name ^Pelnetix$"));
            noModel.Kill();
        }

        // The second launch should find the model under this name inside the models folder.
        Directory.CreateDirectory(Path.Combine(appData, "models"));
        File.Copy(Models.Hello, Path.Combine(appData, "models", "ggml-base.en.bin"));
        using var app = Desktop.Start("mono", exe);
        try
        {
            Assert.True(Desktop.Xdotool("search --sync --name ^Pelnetix$"));
            Thread.Sleep(1500);
            terminal.Focus();  // from wherever the message box left it
            // xdotool holds Right Alt for two seconds between keydown and keyup, long enough for
            // one dictation.
            Desktop.Xdotool("keydown Alt_R sleep 2 keyup Alt_R");

            terminal.Shows("hello world.");
            // The History entry can appear after the text is typed, so this polls for up to five
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => History.Recent(1).Count == 1, 5000));
            // The app recorded for the entry is the terminal's, xterm.
            Assert.Equal(("hello world.", "xterm"), (History.Recent(1)[0].Text, History.Recent(1)[0].App));
        }
        finally
        {
            app.Kill();
        }
    }
}

public class MainWindowTests
{
    [Fact]
    public void The_tabs_show_the_history_and_the_log_and_keep_the_dictionary_and_the_snippets()
    {
        string appData = Desktop.FreshAppData();
        History.Add(new Entry(DateTime.UtcNow.AddMinutes(-1), "older words", "code", 0));
        Vocabulary.Terms = ["Pelnetix"];
        var service = new DictationService();
        using var window = new MainWindow(service);
        // If the field is renamed, GetField returns null and the null-forgiving call throws
        // NullReferenceException.
        T Field<T>(string name) =>
            (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        // Invoking the protected OnLeave raises Leave without moving focus, which is what saves
        // the box.
        void Leave(Control c) =>
            typeof(Control).GetMethod("OnLeave", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]);

        // The tabs sit below the header; Home's title in front of its list: this week's words.
        var tabs = window.Controls.OfType<TabControl>().Single();
        Assert.Equal(56, tabs.Top);
        var title = tabs.TabPages[0].Controls.OfType<Label>().Single();
        Assert.Equal(0, tabs.TabPages[0].Controls.GetChildIndex(title));
        // Two words come from the entry added a minute earlier.
        Assert.Equal("2 words dictated this week", title.Text);
        // A new dictation at the top of the list.
        History.Add(new Entry(DateTime.UtcNow, "hello  world.", "xterm", 0));
        service.OnDictation!("hello  world.", "xterm");
        Assert.EndsWith("  hello  world.", (string)Field<ListBox>("_historyList").Items[0]);

        // The status line, and Diagnostics: newest first, 400 lines at most.
        service.OnStateChanged!(DictationService.State.Idle);
        Assert.Equal("Ready — hold Right Alt to dictate", Field<Label>("_status").Text);
        // After 401 lines, step 1 is dropped and the newest line sits at index 0.
        for (int i = 1; i <= 401; i++) service.OnLog!($"step {i}");
        var log = Field<ListBox>("_log");
        Assert.Equal(400, log.Items.Count);
        Assert.EndsWith("  step 401", (string)log.Items[0]);
        Assert.EndsWith("  step 2", (string)log.Items[399]);

        // Dictionary and Snippets are kept when their box is left.
        var terms = Field<TextBox>("_terms");
        Assert.Equal("Pelnetix", terms.Text);
        // This saves as two terms: the spaces around the first are trimmed and the blank line is
        // dropped.
        terms.Text = string.Join(Environment.NewLine, " Pelnetix ", "", "whisper");
        Leave(terms);
        Assert.Equal(["Pelnetix", "whisper"], Vocabulary.Terms);
        var snippets = Field<TextBox>("_snips");
        snippets.Text = "hello world\tKind regards";
        Leave(snippets);
        // The snippet box's text is written to snippets.tsv exactly as typed.
        Assert.Equal("hello world\tKind regards", File.ReadAllText(Path.Combine(appData, "snippets.tsv")));
    }
}
