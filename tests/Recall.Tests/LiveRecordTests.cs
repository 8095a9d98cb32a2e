using Recall;
using Xunit;

namespace Recall.Tests;

// The live take's recorder: which cameras and microphones the record page offers (read from
// ffmpeg's device list), and the ffmpeg command a take is recorded with.
public class LiveRecordTests
{
    [Fact]
    public void DevicesAreReadFromBothFfmpegListLayouts()
    {
        const string newer =
            "[dshow @ 0000017] \"Integrated Camera\" (video)\n" +
            "[dshow @ 0000017]   Alternative name \"@device_pnp_\\\\?\\usb#vid\"\n" +
            "[dshow @ 0000017] \"Microphone Array (Realtek Audio)\" (audio)\n" +
            "[dshow @ 0000017] \"OBS Virtual Camera\" (none)\n";
        const string older =
            "[dshow @ 01] DirectShow video devices (some may be both video and audio devices)\n" +
            "[dshow @ 01]  \"USB Webcam\"\n" +
            "[dshow @ 01]     Alternative name \"@device_pnp_x\"\n" +
            "[dshow @ 01] DirectShow audio devices\n" +
            "[dshow @ 01]  \"Headset Mic\"\n";
        var cams = new List<string>(); var mics = new List<string>();
        LiveRecorder.ParseDevices(newer + older, cams, mics);
        Assert.Equal(new[] { "Integrated Camera", "USB Webcam" }, cams);
        Assert.Equal(new[] { "Microphone Array (Realtek Audio)", "Headset Mic" }, mics);
    }

    [Fact]
    public void PipTakePutsTheWebcamInItsCornerAndLevelsTheMic()
    {
        var s = new LiveRecorder.Settings
        {
            Mode = LiveRecorder.Mode.Pip, Cam = "Cam", Mic = "Mic", Monitor = new System.Drawing.Rectangle(1920, 0, 2560, 1440),
            PipCorner = "tl", PipSize = 0.25, ResH = 720, Fps = 30, MicBoostDb = 6, Loudnorm = true
        };
        var args = LiveRecorder.BuildArgs(s, "out.mp4");
        Assert.Contains("-offset_x 1920 -offset_y 0 -video_size 2560x1440", args);
        Assert.Contains("video=\"Cam\"", args);
        Assert.Contains("h=ih*0.25", args);
        Assert.Contains("overlay=24:24", args);
        Assert.Contains("[2:a]volume=6dB,loudnorm", args);
        Assert.Contains("-map \"[a]\"", args);
    }

    [Fact]
    public void ScreenTakeWithoutMicHasNoSound()
    {
        var s = new LiveRecorder.Settings { Mode = LiveRecorder.Mode.Screen, Monitor = new System.Drawing.Rectangle(0, 0, 1920, 1080), ResH = 1080 };
        var args = LiveRecorder.BuildArgs(s, "out.mp4");
        Assert.DoesNotContain("dshow", args);
        Assert.DoesNotContain("-map \"[a]\"", args);
        Assert.Contains("[0:v]scale=-2:1080[v]", args);
    }
}
