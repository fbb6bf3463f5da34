using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Pelnetix.Windows;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelnetix.Tests;

/// <summary>
/// What the tests run on: a fresh %AppData% (XDG_CONFIG_HOME under Mono), the X server on DISPLAY
/// through xdotool, and a WAV that the stand-in microphone plays.
/// </summary>
static class Desktop
{
    public static string FreshAppData()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pelnetix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "Pelnetix"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("PELNETIX_MIC_WAV", Voice);
        return Path.Combine(dir, "Pelnetix");
    }

    /// <summary>Runs xdotool for at most 20 seconds; true when it succeeded.</summary>
    public static bool Xdotool(string args)
    {
        using var p = Start("timeout", "20 xdotool " + args);
        p.WaitForExit();
        return p.ExitCode == 0;
    }

    public static Process Start(string file, string args) =>
        Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })!;

    /// <summary>1.5 s of a 440 Hz tone at half scale (-9 dB), then 3 s of silence.</summary>
    public static readonly string Voice = MakeVoice();

    private static string MakeVoice()
    {
        string path = Path.Combine(Path.GetTempPath(), "pelnetix-voice.wav");
        short[] pcm = Enumerable.Range(0, 72000)
            .Select(i => (short)(i < 24000 ? 16384 * Math.Sin(2 * Math.PI * 440 * i / 16000) : 0)).ToArray();
        using var f = new BinaryWriter(File.Create(path));
        f.Write(Encoding.ASCII.GetBytes("RIFF")); f.Write(36 + pcm.Length * 2); f.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        f.Write(16); f.Write((short)1); f.Write((short)1); f.Write(16000); f.Write(32000); f.Write((short)2); f.Write((short)16);
        f.Write(Encoding.ASCII.GetBytes("data")); f.Write(pcm.Length * 2);
        foreach (short s in pcm) f.Write(s);
        return path;
    }
}

/// <summary>An xterm that has the focus and writes what is typed into it to a file.</summary>
public sealed class Terminal : IDisposable
{
    private readonly string _typed = Path.GetTempFileName();
    private readonly string _title = "pelnetix-" + Guid.NewGuid().ToString("N");
    private readonly Process _xterm;

    public Terminal()
    {
        _xterm = Desktop.Start("xterm", $"-T {_title} -e sh -c \"stty -icanon; exec cat > {_typed}\"");
        Focus();
    }

    public void Focus() => Assert.True(Desktop.Xdotool($"search --sync --onlyvisible --name {_title} windowfocus"));

    /// <summary>Waits until what was typed ends with text.</summary>
    public void Shows(string text)
    {
        Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(_typed).EndsWith(text), 5000),
            $"the terminal shows \"{File.ReadAllText(_typed)}\"");
    }

    public void Dispose() => _xterm.Kill();
}

/// <summary>A DictationService started on a model, with what it raised.</summary>
sealed class Session : IDisposable
{
    public readonly DictationService Service = new();
    public readonly ConcurrentQueue<string> Log = new();
    public (string Text, string App)? Dictation;
    public string? Fatal;
    private readonly BlockingCollection<DictationService.State> _states = new();

    public Session(string model)
    {
        Service.OnStateChanged += _states.Add;
        Service.OnLog += Log.Enqueue;
        Service.OnDictation += (text, app) => Dictation = (text, app);
        Service.OnFatal += why => Fatal = why;
        Service.Start(model);
    }

    /// <summary>The states raised next, in this order.</summary>
    public void Expect(params DictationService.State[] states)
    {
        foreach (var s in states)
        {
            Assert.True(_states.TryTake(out var got, 15000), $"no state after waiting for {s}");
            Assert.Equal(s, got);
        }
    }

    /// <summary>Starts a recording with Toggle and ends it 1.2 s later, long enough for whisper.</summary>
    public void TapTheOrbTwice()
    {
        Service.Toggle();
        Thread.Sleep(1200);
        Service.Toggle();
    }

    public void ExpectNoMoreStates(int milliseconds) =>
        Assert.False(_states.TryTake(out var got, milliseconds), $"unexpected {got}");

    public void Dispose() => Service.Dispose();
}

/// <summary>
/// Tiny whisper.cpp models, laid out as whisper.cpp reads them. The hello one has every tensor zero
/// but for one-hot token directions that the decoder follows whatever it hears, &lt;|0.00|&gt;
/// " hello" " world" "." &lt;|endoftext|&gt;, so it hears "hello world."; the empty one has only the
/// header, the mel filters and the vocabulary, and hears nothing.
/// </summary>
static class Models
{
    public static readonly string Hello = Make(empty: false), Empty = Make(empty: true);

    private static string Make(bool empty)
    {
        const int d = 8, mels = 80, eot = 50256, sot = 50257, beg = 50363;
        string path = Path.Combine(Path.GetTempPath(), empty ? "pelnetix-empty.bin" : "pelnetix-hello.bin");
        using var f = new BinaryWriter(File.Create(path));
        f.Write(0x67676d6c);
        foreach (int v in new[] { 51864, 1500, d, 1, 1, 448, d, 1, 1, mels, 1 }) f.Write(v);
        f.Write(mels); f.Write(201); f.Write(new byte[mels * 201 * 4]);
        string[] words = [" hello", " world", ".", " "];  // ids 0 to 3; suppress_blank looks up " "
        f.Write(words.Length);
        foreach (string w in words) { f.Write(w.Length); f.Write(Encoding.ASCII.GetBytes(w)); }
        if (empty) return path;

        // Matrices and convolutions are f16, the rest f32, as whisper.cpp expects.
        void Tensor(string name, int[] ne, Dictionary<int, float>? data = null)
        {
            bool half = name.EndsWith("weight") && ne.Length > 1 && !name.Contains("positional");
            f.Write(ne.Length); f.Write(name.Length); f.Write(half ? 1 : 0);
            foreach (int x in ne) f.Write(x);
            f.Write(Encoding.ASCII.GetBytes(name));
            var buf = new byte[(half ? 2 : 4) * ne.Aggregate(1, (a, x) => a * x)];
            foreach (var x in data ?? new())
            {
                int bits = BitConverter.ToInt32(BitConverter.GetBytes(x.Value), 0);
                if (!half) BitConverter.GetBytes(x.Value).CopyTo(buf, 4 * x.Key);
                else BitConverter.GetBytes((ushort)(((bits >> 23) - 112) << 10 | (bits >> 13) & 0x3ff)).CopyTo(buf, 2 * x.Key);
            }
            f.Write(buf);
        }

        var ones = Enumerable.Range(0, d).ToDictionary(i => i, _ => 1f);
        Tensor("encoder.positional_embedding", [d, 1500]);
        Tensor("encoder.conv1.weight", [3, mels, d]); Tensor("encoder.conv1.bias", [1, d]);
        Tensor("encoder.conv2.weight", [3, d, d]); Tensor("encoder.conv2.bias", [1, d]);
        Tensor("encoder.ln_post.weight", [d]); Tensor("encoder.ln_post.bias", [d]);
        foreach (var (n, ne) in new (string, int[])[] {
            ("mlp_ln.weight", [d]), ("mlp_ln.bias", [d]), ("mlp.0.weight", [d, 4 * d]), ("mlp.0.bias", [4 * d]),
            ("mlp.2.weight", [4 * d, d]), ("mlp.2.bias", [d]), ("attn_ln.weight", [d]), ("attn_ln.bias", [d]),
            ("attn.query.weight", [d, d]), ("attn.query.bias", [d]), ("attn.key.weight", [d, d]),
            ("attn.value.weight", [d, d]), ("attn.value.bias", [d]), ("attn.out.weight", [d, d]), ("attn.out.bias", [d]) })
            Tensor("encoder.blocks.0." + n, ne);

        // sot -> beg -> " hello" -> " world" -> "." -> eot, each token on a direction of its own.
        var basis = new Dictionary<int, int> { [beg] = 0, [0] = 1, [1] = 2, [2] = 3, [eot] = 4, [sot] = 5 };
        (int From, int To)[] chain = [(5, 0), (0, 1), (1, 2), (2, 3), (3, 4)];
        Tensor("decoder.positional_embedding", [d, 448]);
        Tensor("decoder.token_embedding.weight", [d, 51864], basis.ToDictionary(b => b.Key * d + b.Value, _ => 12f));
        Tensor("decoder.ln.weight", [d], ones); Tensor("decoder.ln.bias", [d]);
        const string p = "decoder.blocks.0.";
        Tensor(p + "mlp_ln.weight", [d], ones); Tensor(p + "mlp_ln.bias", [d]);
        Tensor(p + "mlp.0.weight", [d, 4 * d], Enumerable.Range(0, 5).ToDictionary(j => j * d + chain[j].From, _ => 8f));
        Tensor(p + "mlp.0.bias", [4 * d]);
        Tensor(p + "mlp.2.weight", [4 * d, d], Enumerable.Range(0, 5).ToDictionary(j => chain[j].To * 4 * d + j, _ => 8f));
        Tensor(p + "mlp.2.bias", [d]);
        foreach (string a in new[] { "attn", "cross_attn" })
        {
            Tensor(p + a + "_ln.weight", [d], ones); Tensor(p + a + "_ln.bias", [d]);
            foreach (string n in new[] { "query", "key", "value", "out" })
            {
                Tensor(p + a + "." + n + ".weight", [d, d]);
                if (n != "key") Tensor(p + a + "." + n + ".bias", [d]);
            }
        }
        return path;
    }
}
