/*
 * Each test starts a Session on one of the tiny models, waits for Loading then Idle, and drives a
 * recording either with xdotool key gestures on the X display or with Toggle. It then checks the
 * states raised, the text typed into the shared Terminal fixture, the log and the files under a
 * fresh AppData. The microphone plays the WAV that FreshAppData names: 1.5 s of tone, then
 * silence.
 */
using Pelnetix.Windows;
using static Pelnetix.Windows.DictationService.State;

namespace Pelnetix.Tests;

public class DictationServiceTests(Terminal terminal) : IClassFixture<Terminal>
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each one gets its own AppData and no
    /// vocabulary, snippets or history carries over.
    /// </summary>
    private readonly string _appData = Desktop.FreshAppData();

    [Fact]
    public void Holding_right_alt_types_what_whisper_heard_into_the_focused_app()
    {
        Vocabulary.Terms = ["Pelnetix", "xterm"];
        using var run = new Session(Models.Hello);
        // As Program joins them: the dictation goes into the history.
        run.Service.OnDictation += (text, app) => History.Add(new Entry(DateTime.UtcNow, text, app, 0));
        run.Expect(Loading, Idle);
        Assert.Equal(-80, run.Service.Level);

        Desktop.Xdotool("keydown Alt_R");
        run.Expect(Recording);
        Thread.Sleep(700);
        // The tone is at half scale, so its RMS is 0.5/√2 ≈ 0.354, and 20·log10(0.354) ≈ -9 dB.
        Assert.InRange(run.Service.Level, -12, -6);  // the tone
        Thread.Sleep(1500);
        // By now the WAV has reached its silence: an RMS of 0 gives log10(0) = -∞, which Take
        // floors to -80.
        Assert.Equal(-80, run.Service.Level);        // the silence after it
        Desktop.Xdotool("keyup Alt_R");
        run.Expect(Transcribing, Idle);

        Assert.Equal(("hello world.", "xterm"), run.Dictation);
        terminal.Shows("hello world.");
        Assert.Equal("hello world.", History.Recent(1)[0].Text);
        var whisper = (Whisper)typeof(DictationService).GetField("_whisper",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(run.Service)!;
        // The prompt is Vocabulary.Terms joined with ", ", set just before each transcription.
        Assert.Equal("Pelnetix, xterm", whisper.VocabularyPrompt);
        string log = string.Join("\n", run.Log);
        // SendInput reports a down and an up event for each character: 24 events, halved, gives
        // 12.
        Assert.Matches(@"^Model loaded from .*pelnetix-hello\.bin in \d+\.\d s\.\nRecording\.\nHeard 2\.\d s\.\n" +
            @"Transcribed with confidence 1\.00\.\nTyped 12 of 12 characters into xterm\.$", log);
    }

    [Fact]
    public void A_tap_of_right_alt_leaves_the_recording_running_until_a_hold_ends_it()
    {
        using var run = new Session(Models.Hello);
        run.Expect(Loading, Idle);

        // A 0.1 s release counts as a tap, so KeyUp leaves the recording running; the 0.4 s hold
        // after it ends it.
        Desktop.Xdotool("keydown Alt_R sleep 0.1 keyup Alt_R");
        run.Expect(Recording);
        run.ExpectNoMoreStates(1000);
        Desktop.Xdotool("keydown Alt_R sleep 0.4 keyup Alt_R");
        run.Expect(Transcribing, Idle);
        Assert.Equal("hello world.", run.Dictation?.Text);
    }

    [Fact]
    public void A_double_tap_of_right_ctrl_starts_hands_free_and_the_next_one_ends_it()
    {
        using var run = new Session(Models.Hello);
        run.Expect(Loading, Idle);
        // When Idle, the first tap of each pair begins a hands-free recording; the next hands-free
        // press finishes it. Releases never finish it, because _handsFree is set.
        const string doubleTap = "keydown Control_R sleep 0.05 keyup Control_R sleep 0.1 keydown Control_R sleep 0.05 keyup Control_R";

        Desktop.Xdotool(doubleTap);
        run.Expect(Recording);
        Assert.Contains("Recording, hands-free.", run.Log);
        run.ExpectNoMoreStates(1200);
        Desktop.Xdotool(doubleTap);
        run.Expect(Transcribing, Idle);
        Assert.Equal("hello world.", run.Dictation?.Text);
    }

    [Fact]
    public void Escape_discards_the_recording()
    {
        using var run = new Session(Models.Hello);
        run.Expect(Loading, Idle);

        // Discard clears _recording, so Listen stops and Record sees _discard and goes straight to
        // Idle. The later Alt_R release reaches Finish, which returns because nothing is
        // recording.
        Desktop.Xdotool("keydown Alt_R sleep 1.2 keydown Escape sleep 0.05 keyup Escape sleep 0.3 keyup Alt_R");
        run.Expect(Recording, Idle);

        Assert.Null(run.Dictation);
        Assert.Contains("Recording discarded.", run.Log);
    }

    [Fact]
    public void A_tap_on_the_orb_starts_a_recording_and_the_next_ends_it()
    {
        using var run = new Session(Models.Hello);
        run.Expect(Loading, Idle);

        run.TapTheOrbTwice();
        run.Expect(Recording, Transcribing, Idle);
        Assert.Equal("hello world.", run.Dictation?.Text);
    }

    [Fact]
    public void A_spoken_snippet_trigger_in_any_case_is_typed_as_its_expansion()
    {
        // The first line has no tab and is skipped. ReadAllLines drops the \r, and the trigger
        // matches "hello world" in any case, so the "." after it stays.
        File.WriteAllText(Path.Combine(_appData, "snippets.tsv"), "no tab here\nHELLO World\tKind regards\r\n");
        using var run = new Session(Models.Hello);
        run.Expect(Loading, Idle);

        run.TapTheOrbTwice();
        run.Expect(Recording, Transcribing, Idle);

        Assert.Equal("Kind regards.", run.Dictation?.Text);
        terminal.Shows("Kind regards.");
    }

    [Fact]
    public void A_recording_that_hears_nothing_types_nothing()
    {
        // Empty text makes Transcribe return early, but its finally still raises Idle.
        using var run = new Session(Models.Empty);
        run.Expect(Loading, Idle);

        run.TapTheOrbTwice();
        run.Expect(Recording, Transcribing, Idle);

        Assert.Null(run.Dictation);
        Assert.Contains("Nothing was heard.", run.Log);
    }

    [Fact]
    public void A_model_that_whisper_cannot_read_fails_with_its_message()
    {
        string notAModel = Path.Combine(_appData, "ggml-base.en.bin");
        File.WriteAllText(notAModel, "not a model");
        using var run = new Session(notAModel);
        run.Expect(Loading, Failed);

        Assert.Equal("whisper could not read the model file.", run.Service.LastError);
        // OnFatal is raised after the Failed state on the loading task, so the test waits for it.
        Assert.True(SpinWait.SpinUntil(() => run.Fatal == run.Service.LastError, 5000));
        Assert.Contains(run.Service.LastError, run.Log);
        // In Failed, Toggle goes to Finish, which returns because nothing is recording, so no
        // state follows.
        run.Service.Toggle();
        run.ExpectNoMoreStates(300);
    }

    [Fact]
    public void Without_a_keyboard_hook_the_orb_still_dictates()
    {
        string display = Environment.GetEnvironmentVariable("DISPLAY")!;
        // Only the constructor needs the unreachable display, because Start installs the hook
        // there. The finally restores DISPLAY before the orb is used.
        Environment.SetEnvironmentVariable("DISPLAY", ":4242");
        Session run;
        try { run = new Session(Models.Hello); }
        finally { Environment.SetEnvironmentVariable("DISPLAY", display); }
        using var _ = run;
        run.Expect(Loading, Idle);
        Assert.Contains(run.Log, l => l.StartsWith("The keyboard hook could not be installed"));

        run.TapTheOrbTwice();
        run.Expect(Recording, Transcribing, Idle);
        Assert.Equal("hello world.", run.Dictation?.Text);
    }
}
