using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Recall;

/// <summary>
/// 384-d text vectors from a local sentence model (MiniLM-class BERT, ONNX) in
/// %LOCALAPPDATA%\TotalRecall\models\minilm: model.onnx + tokenizer.json. The token vectors are
/// mean-pooled over the attention mask and scaled to unit length, so the dot product of two
/// vectors is their cosine. Without the files the service is simply not Available.
/// </summary>
public sealed class EmbeddingService : IDisposable
{
    public const int Dim = 384;
    public static readonly string ModelDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "models", "minilm");

    readonly string _dir;
    InferenceSession? _session;
    WordPieceTokenizer? _tok;
    volatile bool _loading;

    /// <summary>Loads the model from the app's model folder in the background (see <see cref="Loading"/>).</summary>
    public EmbeddingService() : this(ModelDir, background: true) { }

    public EmbeddingService(string dir, bool background = false)
    {
        _dir = dir;
        if (!background) { Load(); return; }
        _loading = true;
        Task.Run(Load);
    }

    /// <summary>True while the model is still being loaded.</summary>
    public bool Loading => _loading;
    public bool Available => _session != null && _tok != null;

    void Load()
    {
        try
        {
            string model = Path.Combine(_dir, "model.onnx"), tok = Path.Combine(_dir, "tokenizer.json");
            if (!File.Exists(model) || !File.Exists(tok)) { Log.Write("[embed] no embedding model in " + _dir); return; }
            var t = WordPieceTokenizer.FromJson(File.ReadAllText(tok));
            _session = new InferenceSession(model);
            _tok = t;
            Log.Write("[embed] model loaded from " + _dir);
        }
        catch (Exception ex) { Log.Write("[embed] model load failed: " + ex.Message); }
        finally { _loading = false; }
    }

    /// <summary>The unit-length vector for a text, or null when there is no model or no text.</summary>
    public float[]? Embed(string text)
    {
        var session = _session; var tok = _tok;
        if (session == null || tok == null || string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            long[] ids = tok.Encode(text);
            int n = ids.Length;
            var mask = new long[n]; Array.Fill(mask, 1L);
            var inputs = new List<NamedOnnxValue>();
            foreach (var (name, meta) in session.InputMetadata)
            {
                long[] data = name.Contains("mask") ? mask : name.Contains("type") ? new long[n] : ids;
                inputs.Add(meta.ElementType == typeof(int)
                    ? NamedOnnxValue.CreateFromTensor(name, new DenseTensor<int>(data.Select(x => (int)x).ToArray(), new[] { 1, n }))
                    : NamedOnnxValue.CreateFromTensor(name, new DenseTensor<long>(data, new[] { 1, n })));
            }
            using var results = session.Run(inputs);
            var outT = results.First().AsTensor<float>();
            var outArr = outT.ToArray();
            float[] vec = outT.Dimensions.Length == 3
                ? MeanPool(outArr, n, outT.Dimensions[2], mask)
                : outArr;
            return Normalize(vec);
        }
        catch (Exception ex) { Log.Write("[embed] " + ex.Message); return null; }
    }

    /// <summary>Average of the token vectors ([tokens × dim], row-major) whose mask is set.</summary>
    public static float[] MeanPool(float[] hidden, int tokens, int dim, long[] mask)
    {
        var sum = new float[dim];
        int used = 0;
        for (int t = 0; t < tokens; t++)
        {
            if (mask[t] == 0) continue;
            used++;
            for (int d = 0; d < dim; d++) sum[d] += hidden[t * dim + d];
        }
        if (used > 0) for (int d = 0; d < dim; d++) sum[d] /= used;
        return sum;
    }

    /// <summary>Scales a vector to unit length in place (a zero vector stays zero).</summary>
    public static float[] Normalize(float[] v)
    {
        double sq = 0;
        foreach (var x in v) sq += (double)x * x;
        if (sq > 0) { var inv = (float)(1 / Math.Sqrt(sq)); for (int i = 0; i < v.Length; i++) v[i] *= inv; }
        return v;
    }

    /// <summary>Cosine similarity; 0 for vectors of different length or of zero length.</summary>
    public static float Similarity(float[] a, float[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return 0;
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < a.Length; i++) { dot += (double)a[i] * b[i]; na += (double)a[i] * a[i]; nb += (double)b[i] * b[i]; }
        return na == 0 || nb == 0 ? 0 : (float)(dot / Math.Sqrt(na * nb));
    }

    public void Dispose() { _session?.Dispose(); _session = null; }
}

/// <summary>BERT WordPiece tokenization as described by a Hugging Face tokenizer.json:
/// clean + lowercase + accent strip, split on whitespace and punctuation, greedy longest
/// match with "##" continuations, [CLS] … [SEP] around it, cut to the model's length.</summary>
public sealed class WordPieceTokenizer
{
    readonly Dictionary<string, int> _vocab;
    readonly string _unk, _prefix, _cls, _sep;
    readonly bool _lower, _stripAccents;
    readonly int _maxLen, _maxWordChars;

    public WordPieceTokenizer(Dictionary<string, int> vocab, bool lowercase = true, bool? stripAccents = null, int maxLength = 256,
                              string unk = "[UNK]", string prefix = "##", string cls = "[CLS]", string sep = "[SEP]", int maxWordChars = 100)
    {
        _vocab = vocab; _lower = lowercase; _stripAccents = stripAccents ?? lowercase; _maxLen = maxLength;
        _unk = unk; _prefix = prefix; _cls = cls; _sep = sep; _maxWordChars = maxWordChars;
    }

    public static WordPieceTokenizer FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var model = root.GetProperty("model");
        var vocab = new Dictionary<string, int>();
        foreach (var p in model.GetProperty("vocab").EnumerateObject()) vocab[p.Name] = p.Value.GetInt32();
        bool lower = true; bool? strip = null;
        if (root.TryGetProperty("normalizer", out var norm) && norm.ValueKind == JsonValueKind.Object)
        {
            if (norm.TryGetProperty("lowercase", out var l) && l.ValueKind is JsonValueKind.True or JsonValueKind.False) lower = l.GetBoolean();
            if (norm.TryGetProperty("strip_accents", out var s) && s.ValueKind is JsonValueKind.True or JsonValueKind.False) strip = s.GetBoolean();
        }
        int maxLen = 256;
        if (root.TryGetProperty("truncation", out var tr) && tr.ValueKind == JsonValueKind.Object && tr.TryGetProperty("max_length", out var ml))
            maxLen = Math.Min(512, ml.GetInt32());
        string Str(string key, string def) => model.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : def;
        int maxWord = model.TryGetProperty("max_input_chars_per_word", out var mw) && mw.ValueKind == JsonValueKind.Number ? mw.GetInt32() : 100;
        return new WordPieceTokenizer(vocab, lower, strip, maxLen, Str("unk_token", "[UNK]"), Str("continuing_subword_prefix", "##"),
                                      maxWordChars: maxWord);
    }

    /// <summary>Token ids, [CLS] first and [SEP] last, at most the model's length.</summary>
    public long[] Encode(string text)
    {
        var ids = new List<long> { Id(_cls) };
        foreach (var word in Words(text))
        {
            foreach (var piece in Pieces(word))
            {
                if (ids.Count >= _maxLen - 1) goto done;
                ids.Add(piece);
            }
        }
    done:
        ids.Add(Id(_sep));
        return ids.ToArray();
    }

    long Id(string token) => _vocab.TryGetValue(token, out var id) ? id : _vocab.GetValueOrDefault(_unk);

    /// <summary>The normalized words and punctuation marks of a text, in order.</summary>
    public IEnumerable<string> Words(string text)
    {
        var sb = new StringBuilder();
        foreach (var ch0 in _stripAccents ? text.Normalize(NormalizationForm.FormD) : text)
        {
            var cat = CharUnicodeInfo.GetUnicodeCategory(ch0);
            if (_stripAccents && cat == UnicodeCategory.NonSpacingMark) continue;
            if (ch0 == 0 || ch0 == 0xFFFD || (char.IsControl(ch0) && !char.IsWhiteSpace(ch0))) continue;
            char ch = _lower ? char.ToLowerInvariant(ch0) : ch0;
            if (char.IsWhiteSpace(ch)) { if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); } continue; }
            if (IsPunct(ch) || IsCjk(ch))
            {
                if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
                yield return ch.ToString();
                continue;
            }
            sb.Append(ch);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    IEnumerable<long> Pieces(string word)
    {
        if (word.Length > _maxWordChars) { yield return Id(_unk); yield break; }
        var found = new List<long>();
        int start = 0;
        while (start < word.Length)
        {
            int end = word.Length; long cur = -1;
            while (start < end)
            {
                var sub = (start > 0 ? _prefix : "") + word[start..end];
                if (_vocab.TryGetValue(sub, out var id)) { cur = id; break; }
                end--;
            }
            // One unmatchable part makes the whole word unknown, as BERT does.
            if (cur < 0) { yield return Id(_unk); yield break; }
            found.Add(cur);
            start = end;
        }
        foreach (var id in found) yield return id;
    }

    static bool IsPunct(char c) =>
        (c >= 33 && c <= 47) || (c >= 58 && c <= 64) || (c >= 91 && c <= 96) || (c >= 123 && c <= 126)
        || char.IsPunctuation(c);

    static bool IsCjk(char c) => (c >= 0x4E00 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF) || (c >= 0xF900 && c <= 0xFAFF);
}
