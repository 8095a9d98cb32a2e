using System.Text;
using Recall;
using Xunit;

namespace Recall.Tests;

public class EmbeddingTests
{
    const string TokenizerJson = """
    {"normalizer":{"type":"BertNormalizer","lowercase":true,"strip_accents":null},
     "model":{"type":"WordPiece","unk_token":"[UNK]","continuing_subword_prefix":"##","max_input_chars_per_word":100,
      "vocab":{"[PAD]":0,"[UNK]":1,"[CLS]":2,"[SEP]":3,"hello":4,"world":5,",":6,"!":7,"un":8,"##aff":9,"##able":10,"cafe":11}}}
    """;

    [Fact]
    public void EmbedRunsTheModelAndMeanPoolsToAUnitVector()
    {
        // A real ONNX graph: Gather(table, input_ids) gives one row per token as last_hidden_state.
        const int V = 12, D = 4;
        var table = new float[V * D];
        for (int i = 0; i < table.Length; i++) table[i] = (i % 7) - 2.5f;
        var dir = Directory.CreateTempSubdirectory("emb").FullName;
        File.WriteAllBytes(Path.Combine(dir, "model.onnx"), TinyOnnx.GatherModel(table, V, D));
        File.WriteAllText(Path.Combine(dir, "tokenizer.json"), TokenizerJson);

        using var svc = new EmbeddingService(dir);
        Assert.True(svc.Available);
        var v = svc.Embed("Hello world")!;

        int[] ids = { 2, 4, 5, 3 };   // [CLS] hello world [SEP]
        var want = new float[D];
        foreach (var id in ids) for (int d = 0; d < D; d++) want[d] += table[id * D + d] / ids.Length;
        EmbeddingService.Normalize(want);
        Assert.Equal(want, v, new FloatEq());
        Assert.Equal(1f, EmbeddingService.Similarity(v, want), 4);
    }

    [Fact]
    public void MissingModelMeansNotAvailable()
    {
        using var svc = new EmbeddingService(Directory.CreateTempSubdirectory("emb").FullName);
        Assert.False(svc.Available);
        Assert.Null(svc.Embed("anything"));
    }

    [Fact]
    public void WordPieceSplitsPunctuationSubwordsAccentsAndUnknowns()
    {
        var tok = WordPieceTokenizer.FromJson(TokenizerJson);
        // [CLS] hello , un ##aff ##able world ! café→cafe [UNK] [SEP]
        Assert.Equal(new long[] { 2, 4, 6, 8, 9, 10, 5, 7, 11, 1, 3 }, tok.Encode("Hello, unaffable WORLD! Café zebra"));
    }

    [Fact]
    public void WordPieceCutsToTheModelLength()
    {
        var vocab = new Dictionary<string, int> { ["[UNK]"] = 1, ["[CLS]"] = 2, ["[SEP]"] = 3, ["a"] = 4 };
        var ids = new WordPieceTokenizer(vocab, maxLength: 5).Encode("a a a a a a a");
        Assert.Equal(new long[] { 2, 4, 4, 4, 3 }, ids);
    }

    [Fact]
    public void MeanPoolSkipsMaskedTokensAndSimilarityIsCosine()
    {
        var pooled = EmbeddingService.MeanPool(new float[] { 1, 2, 3, 4, 100, 100 }, 3, 2, new long[] { 1, 1, 0 });
        Assert.Equal(new float[] { 2, 3 }, pooled);
        Assert.Equal(1f, EmbeddingService.Similarity(new float[] { 1, 0 }, new float[] { 5, 0 }), 5);
        Assert.Equal(0f, EmbeddingService.Similarity(new float[] { 1, 0 }, new float[] { 0, 2 }), 5);
        Assert.Equal(0f, EmbeddingService.Similarity(new float[] { 1, 0 }, new float[] { 1, 0, 0 }));
    }

    class FloatEq : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-5;
        public int GetHashCode(float f) => 0;
    }
}

/// <summary>Writes the protobuf bytes of a one-node ONNX model, so no model file is ever downloaded.</summary>
static class TinyOnnx
{
    static byte[] Varint(ulong v) { var l = new List<byte>(); do { byte b = (byte)(v & 0x7F); v >>= 7; if (v != 0) b |= 0x80; l.Add(b); } while (v != 0); return l.ToArray(); }
    static byte[] F(int field, ulong v) => Cat(Varint((ulong)(field << 3)), Varint(v));
    static byte[] F(int field, byte[] bytes) => Cat(Varint((ulong)(field << 3 | 2)), Varint((ulong)bytes.Length), bytes);
    static byte[] F(int field, string s) => F(field, Encoding.UTF8.GetBytes(s));
    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    static byte[] Dim(object d) => d is string p ? F(2, p) : F(1, (ulong)(int)d);
    static byte[] ValueInfo(string name, int elemType, params object[] dims) =>
        Cat(F(1, name), F(2, F(1, Cat(F(1, (ulong)elemType), F(2, Cat(dims.Select(d => F(1, Dim(d))).ToArray()))))));

    static byte[] IntAttr(string name, long v) => Cat(F(1, name), F(3, (ulong)v), F(20, 2UL));
    static byte[] IntsAttr(string name, params long[] v) => Cat(F(1, name), Cat(v.Select(x => F(8, (ulong)x)).ToArray()), F(20, 7UL));
    static byte[] Model(byte[] graph) => Cat(F(1, 8UL), F(8, Cat(F(1, ""), F(2, 13UL))), F(7, graph));
    static byte[] Floats(string name, float[] data, params int[] dims)
    {
        var raw = new byte[data.Length * 4];
        Buffer.BlockCopy(data, 0, raw, 0, raw.Length);
        return Cat(Cat(dims.Select(d => F(1, (ulong)d)).ToArray()), F(2, 1UL), F(8, name), F(9, raw));
    }

    /// <summary>CLIP-shaped text model: text_embeds = float(input_ids) · W ([1,77] × [77,D]).</summary>
    public static byte[] ClipTextModel(float[] w, int d)
    {
        var cast = Cat(F(1, "input_ids"), F(2, "ids_f"), F(4, "Cast"), F(5, IntAttr("to", 1)));
        var mm = Cat(F(1, "ids_f"), F(1, "w"), F(2, "text_embeds"), F(4, "MatMul"));
        return Model(Cat(F(1, cast), F(1, mm), F(2, "t"), F(5, Floats("w", w, 77, d)),
            F(11, ValueInfo("input_ids", 7, 1, 77)), F(11, ValueInfo("attention_mask", 7, 1, 77)), F(12, ValueInfo("text_embeds", 1, 1, d))));
    }

    /// <summary>CLIP-shaped vision model: image_embeds = the mean of each colour plane ([1,3,224,224] → [1,3]).</summary>
    public static byte[] ClipVisionModel()
    {
        var mean = Cat(F(1, "pixel_values"), F(2, "image_embeds"), F(4, "ReduceMean"), F(5, IntsAttr("axes", 2, 3)), F(5, IntAttr("keepdims", 0)));
        return Model(Cat(F(1, mean), F(2, "v"), F(11, ValueInfo("pixel_values", 1, 1, 3, 224, 224)), F(12, ValueInfo("image_embeds", 1, 1, 3))));
    }

    /// <summary>inputs input_ids, attention_mask (int64 [1,n]); output last_hidden_state = table[input_ids] ([1,n,D]).</summary>
    public static byte[] GatherModel(float[] table, int v, int d)
    {
        var raw = new byte[table.Length * 4];
        Buffer.BlockCopy(table, 0, raw, 0, raw.Length);
        var init = Cat(F(1, (ulong)v), F(1, (ulong)d), F(2, 1UL), F(8, "table"), F(9, raw));
        var node = Cat(F(1, "table"), F(1, "input_ids"), F(2, "last_hidden_state"), F(4, "Gather"));
        var graph = Cat(F(1, node), F(2, "g"), F(5, init),
                        F(11, ValueInfo("input_ids", 7, 1, "n")), F(11, ValueInfo("attention_mask", 7, 1, "n")),
                        F(12, ValueInfo("last_hidden_state", 1, 1, "n", d)));
        return Cat(F(1, 8UL), F(8, Cat(F(1, ""), F(2, 13UL))), F(7, graph));
    }
}
