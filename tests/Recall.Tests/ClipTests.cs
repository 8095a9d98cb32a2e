using Recall;
using Xunit;

namespace Recall.Tests;

public class ClipTests
{
    static ClipTokenizer Tok() => ClipTokenizer.FromJson(TokJson);
    const string TokJson = """
    {"model":{"type":"BPE","end_of_word_suffix":"</w>",
      "vocab":{"a</w>":1,"c":2,"a":3,"t</w>":4,"ca":5,"cat</w>":6,"!</w>":7,"é":8,"Ã":9,"©</w>":10,"<|startoftext|>":49406,"<|endoftext|>":49407},
      "merges":["c a","ca t</w>",["a","t</w>"]]}}
    """;

    [Fact]
    public void TextBecomesStartTokensEndAndPaddingTo77()
    {
        var ids = Tok().Encode("  A   CAT!");
        Assert.Equal(77, ids.Length);
        Assert.Equal(new long[] { 49406, 1, 6, 7, 49407, 49407 }, ids[..6]);
        Assert.Equal(new long[] { 1, 1, 1, 1, 1, 0 }, ClipTokenizer.Mask(ids, 49407)[..6]);
    }

    [Fact]
    public void MergesGoByRankAndBytesAreMappedFirst()
    {
        var tok = Tok();
        // "ca" (rank 0) is merged before "at</w>" (rank 2) could be, then "ca"+"t</w>".
        Assert.Equal(new[] { "cat</w>" }, tok.Bpe("cat"));
        // é is two UTF-8 bytes, shown as the printable stand-ins Ã and ©.
        Assert.Equal(new long[] { 49406, 9, 10, 49407 }, tok.Encode("é")[..4]);
    }

    [Fact]
    public void TextAndPicturesGoThroughTheirModelsToUnitVectors()
    {
        var dir = Directory.CreateTempSubdirectory("clip").FullName;
        const int D = 2;
        var w = new float[77 * D];
        w[1 * D + 0] = 1; w[2 * D + 1] = 1;   // output = (id at slot 1, id at slot 2)
        File.WriteAllBytes(Path.Combine(dir, ClipService.Files[1]), TinyOnnx.ClipTextModel(w, D));
        File.WriteAllBytes(Path.Combine(dir, ClipService.Files[0]), TinyOnnx.ClipVisionModel());
        File.WriteAllText(Path.Combine(dir, ClipService.Files[2]), TokJson);
        using var clip = new ClipService(dir);
        Assert.True(clip.Available);
        var t = clip.EmbedText("a cat")!;                      // ids 1 ("a</w>") and 6 ("cat</w>")
        Assert.Equal(1 / MathF.Sqrt(37), t[0], 5);
        Assert.Equal(6 / MathF.Sqrt(37), t[1], 5);

        // A plain red picture: every red value is (1 - mean) / std, blue and green (0 - mean) / std.
        var bgra = new byte[4 * 4 * 4];
        for (int i = 0; i < 16; i++) { bgra[i * 4 + 2] = 255; bgra[i * 4 + 3] = 255; }
        var px = ClipService.Normalize(bgra, 4, 4);
        Assert.Equal(3 * 224 * 224, px.Length);
        var v = clip.EmbedPixels(px)!;
        Assert.Equal(3, v.Length);
        Assert.Equal(1f, v.Sum(x => x * x), 4);
        clip.ReleaseVision();
        Assert.Equal(v, clip.EmbedPixels(px));                 // loads again after being let go
    }

    [Fact]
    public void QuantizeScalesBy127AndClamps()
    {
        var q = ClipService.Quantize(new[] { 1f, -1f, 0.5f, 2f, -0.003f });
        Assert.Equal(new sbyte[] { 127, -127, 64, 127, 0 }, q.Select(b => unchecked((sbyte)b)).ToArray());
    }

    [Fact]
    public void ModelFilesCountOnlyWhenAllAreThereAndNotTiny()
    {
        var dir = Directory.CreateTempSubdirectory("clip").FullName;
        foreach (var f in ClipService.Files) File.WriteAllBytes(Path.Combine(dir, f), new byte[2000]);
        Assert.True(ClipService.FilesPresent(dir));
        File.WriteAllBytes(Path.Combine(dir, ClipService.Files[0]), new byte[10]);
        Assert.False(ClipService.FilesPresent(dir));
    }
}
