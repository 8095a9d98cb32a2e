using System.IO;
using System.Media;

namespace Recall;

/// <summary>
/// A soft, short chime when the PASTE key appends something to a chain buffer.
/// C major, low in the mix, over before it could intrude. Quiet is not optional:
/// this fires on every capture and the user will be in a meeting.
/// </summary>
public static class CaptureSound
{
    /// <summary>
    /// Built on first play and reused; every capture replays the same bytes rather than
    /// resynthesizing the chime.
    /// </summary>
    static byte[] _wav;

    public static void Play()
    {
        try
        {
            _wav ??= Build();
            new SoundPlayer(new MemoryStream(_wav)).Play();   // Play() is async, so no leak
        }
        catch { }   // a chime that fails is still not an error
    }

    static byte[] Build()
    {
        // 44100 samples a second for 0.18 s gives 7938 mono samples, about 15.9 KB of PCM.
        int n = (int)(44100 * 0.18);
        var s = new short[n];
        for (int i = 0; i < n; i++)
        {
            double t = i / 44100.0;
            // Two soft tones a fifth apart. Decay, not silence: the ear hears a ping.
            double r = t < 0.070 ? 1046.5 : 1568.0;
            // The second note restarts its own clock at 70 ms, so attack and decay apply afresh to
            // it.
            double u = t < 0.070 ? t : t - 0.070;          // each note begins clean
            double atk = Math.Min(1, u / 0.004);           // 4 ms, so it never clicks
            // Decays by e^-16 per second: after the first note's 70 ms it is near 0.33 of its
            // start, after 110 ms of the second near 0.17.
            double dec = Math.Exp(-u * 16);
            // Peak 0.33 of full scale, and decay never exceeds 1, so the cast to short cannot
            // overflow.
            double v = Math.Sin(2 * Math.PI * r * u) * atk * dec * 0.33;
            s[i] = (short)(v * short.MaxValue);
        }
        return WriteWav(s, 44100);
    }

    static byte[] WriteWav(short[] samples, int sampleRate)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        int data = samples.Length * 2;

        // RIFF size counts everything after this field: 36 header bytes plus the data bytes.
        bw.Write("RIFF".ToCharArray()); bw.Write(36 + data);
        bw.Write("WAVE".ToCharArray());
        bw.Write("fmt ".ToCharArray()); bw.Write(16);
        bw.Write((short)1); bw.Write((short)1);            // PCM, mono
        // Byte rate is sampleRate times 2 because each mono 16-bit sample takes 2 bytes.
        bw.Write(sampleRate); bw.Write(sampleRate * 2);
        bw.Write((short)2); bw.Write((short)16);           // block align, bits
        bw.Write("data".ToCharArray()); bw.Write(data);
        foreach (short v in samples) bw.Write(v);
        bw.Flush();
        return ms.ToArray();
    }
}
