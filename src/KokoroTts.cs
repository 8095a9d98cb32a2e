/*
 * Turns text into speech with a local ONNX model. Text is normalized for speaking, packed into
 * chunks at sentence ends, and each chunk is phonemized by running espeak-ng as a child process.
 * The phonemes are mapped to token ids, paired with a 256-float style row from a voice file and
 * run through the model. The samples from all chunks are joined with short silences and written as
 * a 16-bit mono PCM WAV. The espeak path, vocabulary and inference session are looked up once and
 * kept in static fields for every later call.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Recall;

/// <summary>
/// Local neural TTS via Kokoro-82M (24 kHz, American English). Phonemization uses espeak-ng
/// subprocess; the result is written as a WAV.
/// </summary>
public static class KokoroTts
{
    /// <summary>
    /// Used both in the WAV header and to turn the sample count into seconds.
    /// </summary>
    public const int SampleRate = 24000;
    static readonly string ModelDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TotalRecall", "models", "kokoro");
    static string ModelPath => Path.Combine(ModelDir, "model.onnx");
    static string VoicesDir => Path.Combine(ModelDir, "voices");
    /// <summary>
    /// Two padding ids are added in Speak, so the model input is at most 512 ids long.
    /// </summary>
    const int MaxTokens = 510;
    /// <summary>
    /// Uppercase words found here are left for espeak to read as words; other matched acronyms are
    /// spelled out letter by letter.
    /// </summary>
    static readonly HashSet<string> SayAsWord =
        new(StringComparer.Ordinal) { "NASA", "OSHA", "LASER", "RADAR", "SCUBA", "NATO", "FIFA", "IKEA", "POTUS", "SCOTUS", "AIDS", "COVID" };

    static InferenceSession? _session;
    static Dictionary<char, long>? _vocab;
    /// <summary>
    /// Null means not searched yet; an empty string means searched and not found.
    /// </summary>
    static string? _espeak;

    public static bool Available
    {
        get
        {
            // Requires the model, at least one .bin voice and an espeak-ng executable, because
            // Phonemize throws without espeak.
            return File.Exists(ModelPath) && Directory.Exists(VoicesDir)
                && Directory.EnumerateFiles(VoicesDir, "*.bin").Any()
                && EspeakPath() != null;
        }
    }

    public static IEnumerable<string> Voices =>
        Directory.Exists(VoicesDir)
            ? Directory.EnumerateFiles(VoicesDir, "*.bin").Select(Path.GetFileNameWithoutExtension)!
            : Enumerable.Empty<string>();

    public const string DefaultVoice = "am_michael";

    /// <summary>Friendly label for a catalog id: 'af_bella' → 'Bella · US female'.</summary>
    public static string FriendlyName(string voiceId)
    {
        // Example: "af_bella" splits into "af" and "bella"; 'a' gives US and 'f' gives female, so
        // the result is "Bella · US female".
        if (string.IsNullOrEmpty(voiceId)) return "Default";
        var parts = voiceId.Split('_', 2);
        var baseName = parts.Length > 1 ? char.ToUpper(parts[1][0]) + parts[1][1..] : voiceId;
        // A prefix shorter than two characters has no region and gender letters, so only the
        // capitalized name is returned.
        if (parts[0].Length < 2) return baseName;
        var region = parts[0][0] switch
        {
            'a' => "US", 'b' => "UK", 'e' => "Spanish", 'f' => "French",
            'h' => "Hindi", 'i' => "Italian", 'j' => "Japanese", 'p' => "Portuguese",
            'z' => "Chinese", _ => ""
        };
        var gender = parts[0][1] switch { 'f' => "female", 'm' => "male", _ => "" };
        return $"{baseName} · {region} {gender}".Trim();
    }

    static string? EspeakPath()
    {
        if (_espeak != null) return _espeak.Length > 0 ? _espeak : null;
        // The two fixed install folders are checked before asking where.exe.
        foreach (var c in new[] { @"C:\Program Files\eSpeak NG\espeak-ng.exe", @"C:\Program Files (x86)\eSpeak NG\espeak-ng.exe" })
            if (File.Exists(c)) return _espeak = c;
        try
        {
            var psi = new ProcessStartInfo("where.exe", "espeak-ng") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi)!;
            // Only the first path printed is used, and the wait is limited to 3 seconds.
            var line = proc.StandardOutput.ReadLine(); proc.WaitForExit(3000);
            if (!string.IsNullOrWhiteSpace(line) && File.Exists(line.Trim())) return _espeak = line.Trim();
        }
        catch { }
        // Caching the miss stops later calls from starting where.exe again.
        _espeak = "";
        return null;
    }

    static Dictionary<char, long> Vocab()
    {
        if (_vocab != null) return _vocab;
        var dict = new Dictionary<char, long>();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(ModelDir, "tokenizer.json")));
            // Only single-character keys are kept, because Tokenize looks up one phoneme character
            // at a time.
            foreach (var p in doc.RootElement.GetProperty("model").GetProperty("vocab").EnumerateObject())
                if (p.Name.Length == 1) dict[p.Name[0]] = p.Value.GetInt64();
        }
        catch (Exception ex) { Log.Write("Kokoro vocab load failed: " + ex.Message); }
        // If loading failed the empty map is cached, so every chunk tokenizes to nothing and Speak
        // returns 0.
        return _vocab = dict;
    }

    static InferenceSession Session()
    {
        // Created on first use and reused by all later Speak calls.
        return _session ??= new InferenceSession(ModelPath, new SessionOptions
        {
            InterOpNumThreads = 0, IntraOpNumThreads = 0   // let ORT auto-size
        });
    }

    static string Phonemize(string text)
    {
        var psi = new ProcessStartInfo(EspeakPath() ?? throw new InvalidOperationException("espeak-ng not found"))
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // ArgumentList passes the text as one argument, so no shell quoting is needed.
        foreach (var a in new[] { "-q", "--ipa=3", "-v", "en-us", text })
            psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi!)!;
        var outp = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit(15000);
        // espeak can print several lines; they are joined with spaces into one phoneme string.
        return string.Join(" ", outp.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
    }

    static long[] Tokenize(string phonemes)
    {
        var v = Vocab();
        var ids = new List<long>(phonemes.Length);
        // Characters missing from the vocabulary are dropped without notice.
        foreach (var c in phonemes)
            if (v.TryGetValue(c, out var id)) ids.Add(id);
        if (ids.Count > MaxTokens) ids = ids.GetRange(0, MaxTokens);
        return ids.ToArray();
    }

    static float[] StyleFor(string voice, int tokenCount)
    {
        var path = Path.Combine(VoicesDir, voice + ".bin");
        if (!File.Exists(path)) path = Path.Combine(VoicesDir, DefaultVoice + ".bin");
        var bytes = File.ReadAllBytes(path);
        // A voice file holds rows of 256 float32 values, and the token count selects the row. If a
        // file has 300 rows, 510 tokens clamps to row 299.
        var idx = Math.Min(Math.Max(tokenCount, 0), bytes.Length / 4 / 256 - 1);
        var style = new float[256];
        Buffer.BlockCopy(bytes, idx * 256 * 4, style, 0, 256 * 4);
        return style;
    }

    /// <summary>Make chat text sound natural: soften punctuation Kokoro reads literally, speak dollar amounts, spell out short acronyms.</summary>
    public static string NormalizeForSpeech(string t)
    {
        // Symbols are replaced with words before the regexes run, so "50%" becomes "50 percent".
        t = t.Replace("—", ", ").Replace("–", ", ").Replace("…", "...")
             .Replace("&", " and ").Replace("%", " percent").Replace("+", " plus ")
             .Replace("=", " equals ").Replace("(", ", ").Replace(")", ", ")
             .Replace("/", " slash ").Replace("“", "\"").Replace("”", "\"")
             .Replace("‘", "'").Replace("’", "'");
        // "$1,200 million" becomes "1,200 million dollars", and "$5" becomes "5 dollars".
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\$\s?([\d,]+(?:\.\d+)?)((?:\s+(?:thousand|million|billion|trillion))?)", m => m.Groups[1].Value + m.Groups[2].Value + " dollars");
        // "API" becomes "A P I", while "NASA" is kept because it is in SayAsWord.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\b([A-Z]{2,4})\b",
            m => SayAsWord.Contains(m.Value) ? m.Value : string.Join(" ", m.Value.ToCharArray()));
        // Collapses the double spaces that the padded replacements leave behind.
        return System.Text.RegularExpressions.Regex.Replace(t, @"  +", " ");
    }

    /// <summary>What a voice says when it is previewed.</summary>
    public const string SampleText = "Hello! This is how I sound when I read your memories aloud.";

    /// <summary><see cref="Speak"/> as a yes/no: true when audio was written; failures are logged.</summary>
    public static bool Synthesize(string text, string outWav, string? voice = null)
    {
        // Any positive duration means a WAV was written.
        try { return Speak(text, outWav, voice) > 0; }
        catch (Exception ex) { Log.Write("Kokoro synthesize: " + ex.Message); return false; }
    }

    /// <summary>Synthesize <paramref name="text"/> to a 24 kHz mono WAV at <paramref name="outWav"/>; returns duration in seconds.</summary>
    public static double Speak(string text, string outWav, string? voice = null, float speed = 1f)
    {
        voice ??= DefaultVoice;
        text = NormalizeForSpeech(text);
        var chunks = SplitForSynthesis(text);
        var all = new List<float>();
        foreach (var chunk in chunks)
        {
            var tokens = Tokenize(Phonemize(chunk));
            // A chunk with no known phonemes adds no audio and no pause.
            if (tokens.Length == 0) continue;
            var style = StyleFor(voice, tokens.Length);
            // The new array is zero-filled, so the tokens are framed by a 0 id at each end.
            var padded = new long[tokens.Length + 2];
            Array.Copy(tokens, 0, padded, 1, tokens.Length);
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("input_ids", new DenseTensor<long>(padded, new[] { 1, padded.Length })),
                NamedOnnxValue.CreateFromTensor("style", new DenseTensor<float>(style, new[] { 1, 256 })),
                NamedOnnxValue.CreateFromTensor("speed", new DenseTensor<float>(new[] { speed }, new[] { 1 })),
            };
            using var results = Session().Run(inputs);
            // The first model output is taken as the waveform for this chunk.
            var wav = results.First().AsEnumerable<float>().ToArray();
            all.AddRange(wav);
            // 4000 samples at 24000 Hz is about 0.167 s; the pause is added after every chunk,
            // including the last one.
            all.AddRange(new float[4000]);   // ~166 ms pause between sentences
        }
        // When there is no audio, no file is created or overwritten.
        if (all.Count == 0) return 0;
        WriteWav(outWav, all.ToArray(), SampleRate);
        // The duration includes the pauses: 20000 model samples plus 4000 of silence gives 1.0 s.
        return all.Count / (double)SampleRate;
    }

    static List<string> SplitForSynthesis(string text)
    {
        var chunks = new List<string>();
        var buf = new StringBuilder();
        // The lookbehind splits after . ! or ? followed by whitespace, so each part keeps its
        // closing punctuation.
        foreach (var part in Regex.Split(text, @"(?<=[.!?])\s+"))
        {
            var s = part.Trim();
            if (s.Length == 0) continue;
            // Sentences are packed greedily up to about 300 characters; a single longer sentence
            // still becomes its own chunk.
            if (buf.Length > 0 && buf.Length + s.Length > 300)
            {
                chunks.Add(buf.ToString());
                buf.Clear();
            }
            buf.Append(buf.Length > 0 ? " " : "").Append(s);
        }
        if (buf.Length > 0) chunks.Add(buf.ToString());
        // If every part was blank, the original text is returned as the only chunk.
        return chunks.Count > 0 ? chunks : new() { text };
    }

    static void WriteWav(string path, float[] samples, int rate)
    {
        using var fs = new FileStream(path, FileMode.Create);
        using var bw = new BinaryWriter(fs);
        // Each sample is written as a 16-bit value, which takes two bytes.
        int dataBytes = samples.Length * 2;
        // The RIFF size counts everything after this field: 36 header bytes plus the sample data.
        bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + dataBytes);
        bw.Write(Encoding.ASCII.GetBytes("WAVE")); bw.Write(Encoding.ASCII.GetBytes("fmt "));
        // fmt chunk length 16, format 1 for PCM, and one channel.
        bw.Write(16); bw.Write((short)1); bw.Write((short)1);
        // Byte rate is rate × 2 and block align is 2 for 16-bit mono.
        bw.Write(rate); bw.Write(rate * 2); bw.Write((short)2); bw.Write((short)16);
        bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(dataBytes);
        foreach (var s in samples)
        {
            // Values are clamped to [-1, 1] and scaled, and the cast truncates toward zero; 0.5
            // becomes 16383.
            int v = (int)(Math.Clamp(s, -1f, 1f) * 32767f);
            bw.Write((short)v);
        }
    }
}
