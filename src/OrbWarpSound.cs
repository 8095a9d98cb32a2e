using System.IO;
using System.Media;

namespace Recall;

/// <summary>
/// The orb's "warp": a soft, quick upward sweep the first time the pointer rests on the orb in a
/// session, never again until the next start. Quiet, like the capture chime.
/// </summary>
public static class OrbWarpSound
{
    static int _played;

    public static void PlayOncePerSession()
    {
        if (Interlocked.Exchange(ref _played, 1) == 1) return;
        try { new SoundPlayer(new MemoryStream(Build())).Play(); }
        catch { }   // a sound that fails is not an error
    }

    static byte[] Build()
    {
        const int Rate = 44100;
        int n = (int)(Rate * 0.28);
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write("RIFF"u8); bw.Write(36 + n * 2); bw.Write("WAVE"u8);
        bw.Write("fmt "u8); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
        bw.Write(Rate); bw.Write(Rate * 2); bw.Write((short)2); bw.Write((short)16);
        bw.Write("data"u8); bw.Write(n * 2);
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / n;
            double f = 330 * Math.Pow(4, t);                    // two octaves up over the sweep
            phase += 2 * Math.PI * f / Rate;
            double env = Math.Min(1, t / 0.05) * Math.Pow(1 - t, 2);   // soft in, fading out
            bw.Write((short)(Math.Sin(phase) * env * 0.22 * short.MaxValue));
        }
        bw.Flush();
        return ms.ToArray();
    }
}
