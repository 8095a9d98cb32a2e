using Recall;
using Xunit;

namespace Recall.Tests;

public class ClipTests
{
    static ClipTokenizer Tok() => ClipTokenizer.FromJson("""
    {"model":{"type":"BPE","end_of_word_suffix":"</w>",
      "vocab":{"a</w>":1,"c":2,"a":3,"t</w>":4,"ca":5,"cat</w>":6,"!</w>":7,"é":8,"Ã":9,"©</w>":10,"<|startoftext|>":49406,"<|endoftext|>":49407},
      "merges":["c a","ca t</w>",["a","t</w>"]]}}
    """);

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
