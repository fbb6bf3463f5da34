/*
 * Wraps the native whisper speech recognizer through P/Invoke. Load reads a model file into a
 * native context on the CPU and returns null with a readable error instead of throwing. Transcribe
 * runs a full pass over float samples, joins the segment texts, averages token probabilities into
 * a confidence and strips bracketed non-speech tags with Clean. Transcribe and Dispose take the
 * same lock, so the context is never freed mid-pass, and after Dispose each call returns empty
 * text. The private structs mirror the native parameter structs, which are passed and returned by
 * value.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Pelnetix.Windows;

sealed class Whisper : IDisposable {
    private const string Lib = "whisper";
    /// <summary>
    /// Native context handle, zero after Dispose. It is guarded by _gate together with every native
    /// call that uses it.
    /// </summary>
    private nint _ctx;
    private readonly object _gate = new();

    private Whisper(nint ctx) { _ctx = ctx; }

    public static Whisper? Load(string modelPath, out string error) {
        error = "";
        // error starts empty and is filled in on every null return.
        if (!File.Exists(modelPath)) { error = $"No model at {modelPath}"; return null; }
        try {
            // First native call, so a missing or wrong-architecture DLL surfaces here as one of
            // the exceptions caught below.
            var p = whisper_context_default_params();
            p.use_gpu = false;
            nint ctx = whisper_init_from_file_with_params(modelPath, p);
            // A zero handle is the native signal that the model could not be loaded.
            if (ctx == nint.Zero) { error = "whisper could not read the model file."; return null; }
            return new Whisper(ctx);
        } catch (DllNotFoundException e) {
            error = $"A native library is missing: {e.Message}\n\n" +
                    "whisper needs the Microsoft Visual C++ Redistributable (x64). " +
                    "Install it from https://aka.ms/vs/17/release/vc_redist.x64.exe and start Pelnetix again.";
            return null;
        } catch (BadImageFormatException e) {
            error = $"A native library is the wrong architecture: {e.Message}\n\nThis build is 64-bit and needs 64-bit Windows.";
            return null;
        } catch (Exception e) {
            error = $"Could not start speech recognition: {e.Message}";
            return null;
        }
    }

    /// <summary>
    /// Optional text sent as the initial prompt on each Transcribe; null or empty sends none.
    /// </summary>
    public string? VocabularyPrompt { get; set; }

    public (string text, double confidence) Transcribe(float[] samples) {
        lock (_gate) {
            // Returns empty text with zero confidence after Dispose or for an empty buffer,
            // without calling native code.
            if (_ctx == nint.Zero || samples.Length == 0) return ("", 0);

            var p = whisper_full_default_params(strategy: 0);
            // Uses at least 4 threads, otherwise half the cores: 16 cores give 8, and 6 cores give
            // 4.
            p.n_threads = Math.Max(4, Environment.ProcessorCount / 2);
            p.print_progress = false; p.print_special = false;
            p.print_realtime = false; p.print_timestamps = false;
            // no_context keeps text from the previous call out of this one, so each recording is
            // transcribed on its own.
            p.translate = false; p.no_context = true;
            p.suppress_blank = true;
            p.no_speech_thold = 0.45f;

            // The struct holds raw pointers, so the strings are copied into unmanaged UTF-8
            // memory. They must stay allocated until whisper_full returns, and the finally frees
            // them.
            nint lang = Marshal.StringToCoTaskMemUTF8("en");
            nint prompt = string.IsNullOrEmpty(VocabularyPrompt)
                ? nint.Zero : Marshal.StringToCoTaskMemUTF8(VocabularyPrompt);
            p.language = lang;
            // carry_initial_prompt is set only together with a prompt.
            if (prompt != nint.Zero) { p.initial_prompt = prompt; p.carry_initial_prompt = true; }

            try {
                int rc = whisper_full(_ctx, p, samples, samples.Length);
                // A nonzero return code is treated like no speech: empty text and zero confidence.
                if (rc != 0) return ("", 0);
                string text = "";
                double conf = 0; int n = 0;
                int segs = whisper_full_n_segments(_ctx);
                for (int i = 0; i < segs; i++) {
                    nint t = whisper_full_get_segment_text(_ctx, i);
                    if (t != nint.Zero) text += Marshal.PtrToStringUTF8(t);
                    int toks = whisper_full_n_tokens(_ctx, i);
                    // Confidence is the mean probability over every token of every segment; for
                    // example, tokens at 0.9, 0.8 and 0.7 give 0.8. With no tokens it is 0.
                    for (int k = 0; k < toks; k++) { conf += whisper_full_get_token_p(_ctx, i, k); n++; }
                }
                return (Clean(text), n > 0 ? conf / n : 0);
            } finally {
                Marshal.FreeCoTaskMem(lang);
                if (prompt != nint.Zero) Marshal.FreeCoTaskMem(prompt);
            }
        }
    }

    /// <summary>
    /// Removes bracketed tags whose content mentions a noise word and collapses whitespace. For
    /// example, Hello [BLANK_AUDIO] world becomes Hello world, while [Paul] is kept.
    /// </summary>
    public static string Clean(string raw) {
        // Whisper renders non-speech as bracketed tags; treat silence as nothing.
        string[] noise = ["blank_audio", "blank audio", "silence", "inaudible", "music", "noise",
            "applause", "laughter", "static", "beep", "clicking", "coughing", "breathing"];
        string text = raw;
        // Lazily matches up to 40 characters between an opening [ or ( and a closing ] or ), so
        // adjacent tags match separately; the two bracket kinds need not pair up.
        foreach (Match m in Regex.Matches(text, @"[\[\(]\s*[^\]\)]{0,40}?\s*[\]\)]")) {
            string inner = m.Value.Trim('[', ']', '(', ')', ' ').ToLowerInvariant();
            // Replace drops every copy of the matched tag, and a partial hit counts, so (music
            // playing) is removed as well.
            if (noise.Any(w => inner == w || inner.Contains(w))) text = text.Replace(m.Value, "");
        }
        // Collapses the gaps left by removed tags, and any other runs of whitespace, into single
        // spaces.
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    public void Dispose() {
        // Waits for a running Transcribe before freeing; zeroing the handle makes a second Dispose
        // do nothing.
        lock (_gate) {
            if (_ctx != nint.Zero) { whisper_free(_ctx); _ctx = nint.Zero; }
        }
    }

    // P/Invoke over whisper.h

    [StructLayout(LayoutKind.Sequential)]
    private struct ContextParams {
        /// <summary>
        /// Field order and sizes must match the native struct exactly because it is passed by
        /// value. I1 marshals each bool as one byte like a C bool, and any mismatch would shift
        /// every later field.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)] public bool use_gpu;
        [MarshalAs(UnmanagedType.I1)] public bool flash_attn;
        public int gpu_device;
        [MarshalAs(UnmanagedType.I1)] public bool dtw_token_timestamps;
        public int dtw_aheads_preset;
        public int dtw_n_top;
        public nuint dtw_aheads_n_heads;
        public nint dtw_aheads_heads;
        public nuint dtw_mem_size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FullParams {
        /// <summary>
        /// Obtained from whisper_full_default_params and passed back to whisper_full by value, so
        /// only the fields Transcribe sets differ from the native defaults.
        /// </summary>
        public int strategy;
        public int n_threads;
        public int n_max_text_ctx;
        public int offset_ms;
        public int duration_ms;
        [MarshalAs(UnmanagedType.I1)] public bool translate;
        [MarshalAs(UnmanagedType.I1)] public bool no_context;
        [MarshalAs(UnmanagedType.I1)] public bool no_timestamps;
        [MarshalAs(UnmanagedType.I1)] public bool single_segment;
        [MarshalAs(UnmanagedType.I1)] public bool print_special;
        [MarshalAs(UnmanagedType.I1)] public bool print_progress;
        [MarshalAs(UnmanagedType.I1)] public bool print_realtime;
        [MarshalAs(UnmanagedType.I1)] public bool print_timestamps;
        [MarshalAs(UnmanagedType.I1)] public bool token_timestamps;
        public float thold_pt;
        public float thold_ptsum;
        public int max_len;
        [MarshalAs(UnmanagedType.I1)] public bool split_on_word;
        public int max_tokens;
        [MarshalAs(UnmanagedType.I1)] public bool debug_mode;
        public int audio_ctx;
        [MarshalAs(UnmanagedType.I1)] public bool tdrz_enable;
        public nint suppress_regex;
        public nint initial_prompt;
        [MarshalAs(UnmanagedType.I1)] public bool carry_initial_prompt;
        public nint prompt_tokens;
        public int prompt_n_tokens;
        public nint language;
        [MarshalAs(UnmanagedType.I1)] public bool detect_language;
        [MarshalAs(UnmanagedType.I1)] public bool suppress_blank;
        [MarshalAs(UnmanagedType.I1)] public bool suppress_nst;
        public float temperature;
        public float max_initial_ts;
        public float length_penalty;
        public float temperature_inc;
        public float entropy_thold;
        public float logprob_thold;
        public float no_speech_thold;
        public int greedy_best_of;
        public int beam_search_beam_size;
        public float beam_search_patience;
        public nint new_segment_callback;
        public nint new_segment_callback_user_data;
        public nint progress_callback;
        public nint progress_callback_user_data;
        public nint encoder_begin_callback;
        public nint encoder_begin_callback_user_data;
        public nint abort_callback;
        public nint abort_callback_user_data;
        public nint logits_filter_callback;
        public nint logits_filter_callback_user_data;
        public nint grammar_rules;
        public nuint n_grammar_rules;
        public nuint i_start_rule;
        public float grammar_penalty;
        [MarshalAs(UnmanagedType.I1)] public bool vad;
        public nint vad_model_path;
        /// <summary>
        /// Embedded inline, matching a nested struct rather than a pointer.
        /// </summary>
        public VadParams vad_params;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct VadParams {
        public float threshold;
        public int min_speech_duration_ms;
        public int min_silence_duration_ms;
        public float max_speech_duration_s;
        public int speech_pad_ms;
        public float samples_overlap;
    }

    /// <summary>
    /// Lib names the native library without an extension, and the runtime resolves it on the first
    /// call; every import uses the C calling convention.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern ContextParams whisper_context_default_params();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint whisper_init_from_file_with_params([MarshalAs(UnmanagedType.LPUTF8Str)] string path, ContextParams p);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void whisper_free(nint ctx);
    /// <summary>
    /// samples is pinned for the duration of the call and read as n floats.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int whisper_full(nint ctx, FullParams p, float[] samples, int n);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int whisper_full_n_segments(nint ctx);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint whisper_full_get_segment_text(nint ctx, int i);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int whisper_full_n_tokens(nint ctx, int i);
    /// <summary>
    /// Per-token probability used by Transcribe's confidence average; i is the segment index and t
    /// the token index within that segment.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern float whisper_full_get_token_p(nint ctx, int i, int t);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern FullParams whisper_full_default_params(int strategy);
}
