using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Recall;

/// <summary>
/// CLIP ViT-B/32 (int8 ONNX) in %LOCALAPPDATA%\TotalRecall\models\clip: pictures and words
/// land in the same 512-d space, so a photo is found by what it shows. The text half stays
/// loaded; the vision half is loaded when a picture is looked at and let go between waves.
/// </summary>
public sealed class ClipService : IDisposable
{
    public const int Dim = 512, Side = 224;
    public static readonly string ModelDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "models", "clip");
    /// <summary>The files the model needs, fetched by name from the model source.</summary>
    public static readonly string[] Files = { "vision_model_quantized.onnx", "text_model_quantized.onnx", "tokenizer.json" };

    static readonly float[] Mean = { 0.48145466f, 0.4578275f, 0.40821073f };
    static readonly float[] Std = { 0.26862954f, 0.26130258f, 0.27577711f };

    readonly string _dir;
    readonly object _visionGate = new();
    InferenceSession? _text, _vision;
    ClipTokenizer? _tok;

    /// <summary>True when every model file is on disk (a file under 1000 bytes counts as missing).</summary>
    public static bool FilesPresent() => FilesPresent(ModelDir);
    public static bool FilesPresent(string dir) =>
        Files.All(f => File.Exists(Path.Combine(dir, f)) && new FileInfo(Path.Combine(dir, f)).Length > 1000);

    public ClipService() : this(ModelDir) { }
    public ClipService(string dir)
    {
        _dir = dir;
        try
        {
            _tok = ClipTokenizer.FromJson(File.ReadAllText(Path.Combine(dir, Files[2])));
            _text = new InferenceSession(Path.Combine(dir, Files[1]));
        }
        catch (Exception ex) { Log.Write("[clip] text model didn't load: " + ex.Message); _text = null; }
    }

    public bool Available => _text != null && _tok != null && File.Exists(Path.Combine(_dir, Files[0]));

    /// <summary>The unit-length vector for a text, or null.</summary>
    public float[]? EmbedText(string text)
    {
        var s = _text; var tok = _tok;
        if (s == null || tok == null || string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var ids = tok.Encode(text);
            var inputs = new List<NamedOnnxValue>();
            foreach (var (name, meta) in s.InputMetadata)
            {
                long[] data = name.Contains("mask") ? ClipTokenizer.Mask(ids, tok.End) : ids;
                inputs.Add(meta.ElementType == typeof(int)
                    ? NamedOnnxValue.CreateFromTensor(name, new DenseTensor<int>(data.Select(x => (int)x).ToArray(), new[] { 1, ids.Length }))
                    : NamedOnnxValue.CreateFromTensor(name, new DenseTensor<long>(data, new[] { 1, ids.Length })));
            }
            using var r = s.Run(inputs);
            return Pick(r, "text_embeds");
        }
        catch (Exception ex) { Log.Write("[clip] text: " + ex.Message); return null; }
    }

    /// <summary>The unit-length vector for a picture prepared by <see cref="Preprocess"/>, or null.</summary>
    public float[]? EmbedPixels(float[] pixels)
    {
        try
        {
            lock (_visionGate)
            {
                _vision ??= new InferenceSession(Path.Combine(_dir, Files[0]));
                var name = _vision.InputMetadata.Keys.First();
                using var r = _vision.Run(new[] { NamedOnnxValue.CreateFromTensor(name, new DenseTensor<float>(pixels, new[] { 1, 3, Side, Side })) });
                return Pick(r, "image_embeds");
            }
        }
        catch (Exception ex) { Log.Write("[clip] vision: " + ex.Message); return null; }
    }

    /// <summary>Lets the vision model go; the next picture loads it again.</summary>
    public void ReleaseVision()
    {
        lock (_visionGate) { _vision?.Dispose(); _vision = null; }
    }

    static float[]? Pick(IDisposableReadOnlyCollection<DisposableNamedOnnxValue> r, string wanted)
    {
        var v = r.FirstOrDefault(x => x.Name == wanted) ?? r.First();
        var arr = v.AsTensor<float>().ToArray();
        return arr.Length == 0 ? null : EmbeddingService.Normalize(arr);
    }

    /// <summary>CLIP's picture input: the short side scaled to 224, the middle 224×224 cut out,
    /// RGB channels first, each normalized by CLIP's mean and spread.</summary>
    public static float[]? Preprocess(BitmapSource bmp)
    {
        if (bmp == null || bmp.PixelWidth == 0 || bmp.PixelHeight == 0) return null;
        double scale = (double)Side / Math.Min(bmp.PixelWidth, bmp.PixelHeight);
        BitmapSource src = new TransformedBitmap(bmp, new ScaleTransform(scale, scale));
        int w = src.PixelWidth, h = src.PixelHeight;
        int x0 = Math.Max(0, (w - Side) / 2), y0 = Math.Max(0, (h - Side) / 2);
        src = new CroppedBitmap(new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0),
                                new System.Windows.Int32Rect(x0, y0, Math.Min(Side, w - x0), Math.Min(Side, h - y0)));
        int cw = src.PixelWidth, ch = src.PixelHeight;
        var bgra = new byte[cw * ch * 4];
        src.CopyPixels(bgra, cw * 4, 0);
        return Normalize(bgra, cw, ch);
    }

    /// <summary>BGRA bytes of a picture up to 224×224 into CLIP's normalized CHW floats (edges padded black).</summary>
    public static float[] Normalize(byte[] bgra, int w, int h)
    {
        var px = new float[3 * Side * Side];
        for (int c = 0; c < 3; c++)
        {
            int off = c * Side * Side, bi = 2 - c;   // R, G, B from B, G, R
            for (int y = 0; y < Side; y++)
                for (int x = 0; x < Side; x++)
                {
                    float v = x < w && y < h ? bgra[(y * w + x) * 4 + bi] / 255f : 0f;
                    px[off + y * Side + x] = (v - Mean[c]) / Std[c];
                }
        }
        return px;
    }

    /// <summary>A unit vector in 8 bits per value: each value times 127, rounded, as a signed byte.</summary>
    public static byte[] Quantize(float[] v)
    {
        var q = new byte[v.Length];
        for (int i = 0; i < v.Length; i++)
            q[i] = unchecked((byte)(sbyte)Math.Clamp((int)MathF.Round(v[i] * 127f), -127, 127));
        return q;
    }

    public void Dispose() { _text?.Dispose(); _text = null; ReleaseVision(); }
}

/// <summary>CLIP's byte-level BPE, read from a Hugging Face tokenizer.json: text cleaned and
/// lowercased, split by CLIP's pattern, each piece's UTF-8 bytes mapped to printable characters,
/// merged pair by pair by rank with "&lt;/w&gt;" closing a word; start and end tokens around it,
/// padded with the end token to 77.</summary>
public sealed class ClipTokenizer
{
    public const int Length = 77;
    static readonly Regex Pat = new(@"<\|startoftext\|>|<\|endoftext\|>|'s|'t|'re|'ve|'m|'ll|'d|[\p{L}]+|[\p{N}]|[^\s\p{L}\p{N}]+",
                                    RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly char[] ByteChar = BuildByteChars();

    readonly Dictionary<string, int> _vocab;
    readonly Dictionary<(string, string), int> _ranks;
    readonly Dictionary<string, string[]> _cache = new();
    public long Start { get; }
    public long End { get; }
    public long Pad => End;

    public ClipTokenizer(Dictionary<string, int> vocab, IList<(string, string)> merges)
    {
        _vocab = vocab;
        _ranks = new Dictionary<(string, string), int>();
        for (int i = 0; i < merges.Count; i++) _ranks.TryAdd(merges[i], i);
        Start = vocab.GetValueOrDefault("<|startoftext|>", 49406);
        End = vocab.GetValueOrDefault("<|endoftext|>", 49407);
    }

    public static ClipTokenizer FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var model = doc.RootElement.GetProperty("model");
        var vocab = new Dictionary<string, int>();
        foreach (var p in model.GetProperty("vocab").EnumerateObject()) vocab[p.Name] = p.Value.GetInt32();
        var merges = new List<(string, string)>();
        foreach (var m in model.GetProperty("merges").EnumerateArray())
        {
            // Older files write a merge as "a b", newer ones as ["a", "b"].
            if (m.ValueKind == JsonValueKind.Array) merges.Add((m[0].GetString()!, m[1].GetString()!));
            else { var s = m.GetString()!; int sp = s.IndexOf(' '); if (sp > 0) merges.Add((s[..sp], s[(sp + 1)..])); }
        }
        return new ClipTokenizer(vocab, merges);
    }

    /// <summary>Exactly 77 ids: start, the text's tokens (cut to fit), end, then end tokens as padding.</summary>
    public long[] Encode(string text)
    {
        var ids = new List<long> { Start };
        var clean = Regex.Replace(text.Normalize(NormalizationForm.FormC), @"\s+", " ").Trim().ToLowerInvariant();
        foreach (Match m in Pat.Matches(clean))
        {
            var mapped = new string(Encoding.UTF8.GetBytes(m.Value).Select(b => ByteChar[b]).ToArray());
            foreach (var tok in Bpe(mapped))
            {
                if (ids.Count >= Length - 1) goto done;
                if (_vocab.TryGetValue(tok, out var id)) ids.Add(id);
            }
        }
    done:
        ids.Add(End);
        while (ids.Count < Length) ids.Add(Pad);
        return ids.ToArray();
    }

    /// <summary>1 for the tokens up to and including the first end token, 0 for the padding after it.</summary>
    public static long[] Mask(long[] ids, long end)
    {
        var m = new long[ids.Length];
        for (int i = 0; i < ids.Length; i++) { m[i] = 1; if (ids[i] == end) break; }
        return m;
    }

    /// <summary>The merged pieces of one word, the last ending in "&lt;/w&gt;".</summary>
    public string[] Bpe(string word)
    {
        lock (_cache) if (_cache.TryGetValue(word, out var hit)) return hit;
        var parts = word.Select(c => c.ToString()).ToList();
        if (parts.Count == 0) return Array.Empty<string>();
        parts[^1] += "</w>";
        while (parts.Count > 1)
        {
            int best = -1, bestRank = int.MaxValue;
            for (int i = 0; i < parts.Count - 1; i++)
                if (_ranks.TryGetValue((parts[i], parts[i + 1]), out var r) && r < bestRank) { bestRank = r; best = i; }
            if (best < 0) break;
            var (a, b) = (parts[best], parts[best + 1]);
            // Every occurrence of the best pair is merged in one pass, left to right.
            var next = new List<string>(parts.Count);
            for (int i = 0; i < parts.Count; i++)
            {
                if (i < parts.Count - 1 && parts[i] == a && parts[i + 1] == b) { next.Add(a + b); i++; }
                else next.Add(parts[i]);
            }
            parts = next;
        }
        var res = parts.ToArray();
        lock (_cache) _cache[word] = res;
        return res;
    }

    // GPT-2's byte → printable character table: printable Latin-1 bytes stand for themselves,
    // the rest are moved up past 255 in order.
    static char[] BuildByteChars()
    {
        var map = new char[256];
        int n = 0;
        for (int b = 0; b < 256; b++)
        {
            bool keep = (b >= '!' && b <= '~') || (b >= 0xA1 && b <= 0xAC) || (b >= 0xAE && b <= 0xFF);
            map[b] = keep ? (char)b : (char)(256 + n++);
        }
        return map;
    }
}
