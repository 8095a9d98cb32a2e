using System.Media;

namespace Recall;

/// <summary>
/// Speaks a synthesized voice sample. A request names the wav, the voice, the file's identity (path,
/// length, write stamp) and the process that owns the request; the same sample already playing for
/// the same owner is not restarted, anything else replaces what is playing.
/// </summary>
public static class CompanionVoice
{
    private static readonly object Gate = new();
    private static SoundPlayer? _player;
    private static string _playing = "";

    public static void RequestSpeakFile(string wav, string voice, string fullPath, long length, long writeTicks, int ownerPid)
    {
        var key = $"{fullPath}|{length}|{writeTicks}|{ownerPid}";
        lock (Gate)
        {
            if (_player != null && _playing == key) return;
            try { _player?.Stop(); } catch { }
            _player = new SoundPlayer(wav);
            _playing = key;
            try { _player.Play(); Log.Write($"[voice] sample {voice} playing"); }
            catch (Exception ex) { Log.Write($"[voice] sample {voice}: {ex.Message}"); _player = null; _playing = ""; }
        }
    }
}
