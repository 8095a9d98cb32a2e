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
