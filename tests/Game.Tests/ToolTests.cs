/*
 * Each test passes a flag after Player.dll through Play.Run. It then checks what the run left in
 * the data folder (logs, PNG screenshots, recorded media and chapter files) along with the printed
 * log lines.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// The program's own tools: AutoPlay, the self-test tours, video recording and the
/// update check, each run with its flag.
public class ToolTests
{
    /// <summary>
    /// Checks bytes 1 to 3 for the letters "PNG" of the PNG signature. Byte 0 and the rest go
    /// unchecked, and files of 8 bytes or fewer fail.
    /// </summary>
    static bool IsPng(string path) { var b = File.ReadAllBytes(path); return b.Length > 8 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G'; }

    [Fact]
    public void AutoPlayRunsItsWholeCourseAndLogsIt()
    {
        string data = Play.NewData();
        // The long wait gives AutoPlay time to finish its course and write auto/log.txt.
        Play.Run("wait 240\n", data, "-autoplay");
        string auto = Path.Combine(data, "auto");
        string log = File.ReadAllText(Path.Combine(auto, "log.txt"));
        Assert.StartsWith("autoplay start", log);
        Assert.Contains("door prompt: [A stone hut by the shore, and a stair going down under it. Go down]", log);
        Assert.Contains("entered: map 89 cell 6,4", log);
        Assert.Contains("exit prompt: [Slip through the gap in the wall, out into Dilmun]", log);
        // The party text logged before saving and after loading must match exactly.
        var saved = Regex.Match(log, "save True load True\n  before: (.*)\n  after:  (.*)\n");
        Assert.True(saved.Success);
        Assert.Equal(saved.Groups[1].Value, saved.Groups[2].Value);
        Assert.Contains("sea step: state Explore, cell 12,29", log);
        Assert.Contains("sea walk end: cell 8,27", log);
        Assert.Contains("quick fight: state ", log);
        // The log must end with the done line, followed by nothing but optional watch lines.
        Assert.Matches("autoplay done; map [0-9]+ cell [0-9]+,[0-9]+\n(watch: [^\n]*\n)*$", log);
        Assert.DoesNotContain("Exception", log);
        foreach (var shot in new[] { "01_title", "04_combat", "08_quit", "06_other_map", "09_door_prompt", "11_leave_prompt", "18_after_sea_step" })
            Assert.True(IsPng(Path.Combine(auto, shot + ".png")), shot);
    }

    [Fact]
    public void TheSelfTestRunsTheTourItsFlagFileNames()
    {
        string data = Play.NewData();
        Directory.CreateDirectory(Path.Combine(data, "tour"));
        File.WriteAllText(Path.Combine(data, "tour", "tour.txt"), "progresstest");
        // Where the tour puts its screenshot: a fixed folder, under the working directory here.
        Directory.CreateDirectory(Path.Combine(data, "E:/Unity/DragonWars/Tour"));
        // With tour.txt naming progresstest, -selftest runs that tour and writes
        // tour/progresstest.log.
        string o = Play.Run("wait 120\n", data, "-selftest");
        Assert.Contains("log: [Tour] ProgressTest -> ", o);
        string log = File.ReadAllText(Path.Combine(data, "tour", "progresstest.log"));
        Assert.Contains("progress: PASS level up awards +2 points per level", log);
        Assert.Contains("progress: PASS everything came back exactly", log);
        Assert.DoesNotContain("FAIL", log);
        // The log is trimmed so a trailing newline cannot break EndsWith.
        Assert.EndsWith("progress: done", log.Trim());
        Assert.True(IsPng(Path.Combine(data, "E:/Unity/DragonWars/Tour/progress_sheet.png")));
    }

    [Fact]
    public void VideoIsRecordedWithItsAudioSyncAndChapters()
    {
        string data = Play.NewData();
        string mp4 = Path.Combine(data, "run.mp4");
        string o = Play.Run("wait 2\n", data, "-video", mp4);
        Assert.Contains("log: [Video] recording 1280x720 @ 30 to ", o);
        // Video, raw audio, sync and chapter files sit beside the given path, each with its own
        // suffix, and none may be empty.
        foreach (var part in new[] { ".video.mp4", ".audio.raw", ".sync.txt", ".chapters.txt" })
            Assert.True(new FileInfo(mp4 + part).Length > 0, part);
        // ffprobe must be on the path. It prints codec and width per stream, so the single line
        // h264,1280 means one video stream and no audio in that file.
        var probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_name,width -of csv=p=0 \"" + mp4 + ".video.mp4\"") { RedirectStandardOutput = true });
        string streams = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        Assert.Equal("h264,1280", streams.Trim());
        string paced = Play.Run("wait 2\n", data, "-paced");
        // -paced writes its chapters under the fixed Video folder, here inside the data folder.
        // The first chapter, Intro, starts at 0.0.
        Assert.StartsWith("0.0\tIntro", File.ReadAllText(Path.Combine(data, "E:/Unity/DragonWars/Video/paced_chapters.txt")));
    }

    [Fact]
    public void TheUpdateCheckIsSkippedOfflineAndThePreviewShowsThePanel()
    {
        string o = Play.Run("wait 3\n");
        // Without -previewupdate, the update check only logs that it was skipped.
        Assert.Contains("log: [Update] check skipped: ", o);
        string data = Play.NewData();
        string shot = Path.Combine(data, "update.png");
        string preview = Play.Run("wait 5\nW\n", data, "-previewupdate", shot);
        // -previewupdate shows the panel with fixed version numbers and saves a screenshot to the
        // given path.
        Assert.Contains("A newer version is out\nYou have v1.0.0\nLatest is v9.9.9", preview);
        Assert.Contains("[Update now]\n[Later]", preview);
        Assert.True(IsPng(shot));
    }
}
