/*
 * Begin creates a single persistent recorder, and Setup starts ffmpeg reading raw RGBA frames on
 * standard input while opening a raw audio file beside the output. Two background threads drain
 * bounded queues, frames to ffmpeg and audio blocks to the file, so neither the render loop nor
 * the audio mixer waits on I/O. CaptureLoop samples the screen at the end of frames at up to fps,
 * and VideoAudioTap feeds mixer blocks into Audio. At quit the queues are closed, the writers
 * joined and ffmpeg awaited, then a sync file with the audio offset and a chapter list are
 * written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DragonWars {
    /// Captures gameplay to MP4 from inside the game process: each frame is read
    /// back to the CPU and piped to ffmpeg for encoding, and the audio the game
    /// renders is written raw beside it, with sync and chapter notes at the end.
    public class VideoRecorder : MonoBehaviour {
        static VideoRecorder inst;
        string outPath, ffmpegPath;
        int fps = 30, W, H;
        Process ff;
        Thread vthread, athread;
        /// <summary>
        /// Bounded queues: ten frames or 400 audio blocks at most; producers use TryAdd, so a full
        /// queue drops data instead of blocking.
        /// </summary>
        BlockingCollection<byte[]> vq = new BlockingCollection<byte[]>(10), aq = new BlockingCollection<byte[]>(400);
        /// <summary>
        /// Frame buffers return here after the video thread writes them, so steady capture reuses
        /// arrays rather than allocating one per frame.
        /// </summary>
        ConcurrentBag<byte[]> pool = new ConcurrentBag<byte[]>();
        FileStream audioFile;
        int audioRate, audioCh;
        volatile bool recording;
        /// <summary>
        /// Stopwatch ticks of the first frame and first audio block; -1 means none yet, and their
        /// difference gives the audio offset.
        /// </summary>
        long videoT0 = -1, audioT0 = -1;
        int framesIn, framesDropped;
        List<KeyValuePair<double, string>> chapters = new List<KeyValuePair<double, string>>();

        static double Secs(long ticks) { return ticks / (double)Stopwatch.Frequency; }

        public static bool Active { get { return inst != null && inst.recording; } }

        public static void Begin(string path, string ffmpeg) {
            if (inst != null) return;
            var go = new GameObject("VideoRecorder");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<VideoRecorder>();
            inst.Setup(path, string.IsNullOrEmpty(ffmpeg) ? "ffmpeg" : ffmpeg);
        }

        public static void Mark(string title) {
            var r = inst;
            if (r == null || !r.recording) return;
            // Chapter times count from the first captured frame; a mark before it gets 0.
            double t = r.videoT0 < 0 ? 0 : Secs(Stopwatch.GetTimestamp() - r.videoT0);
            lock (r.chapters) r.chapters.Add(new KeyValuePair<double, string>(t, title));
        }

        void Setup(string path, string ffmpeg) {
            outPath = path; ffmpegPath = ffmpeg;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
            // libx264 with yuv420p needs even dimensions, so an odd size is trimmed, e.g. 1365
            // becomes 1364.
            W = Screen.width - (Screen.width % 2);
            H = Screen.height - (Screen.height % 2);
            audioRate = AudioSettings.outputSampleRate;

            string videoOnly = outPath + ".video.mp4";
            // Frames are stamped by arrival time and the fps filter resamples them to a constant
            // rate; vflip is needed because texture data starts at the bottom row.
            var psi = new ProcessStartInfo(ffmpegPath,
                "-y -f rawvideo -pixel_format rgba -video_size " + W + "x" + H +
                " -use_wallclock_as_timestamps 1 -i pipe:0" +
                " -vf vflip,fps=" + fps +
                " -c:v libx264 -preset veryfast -crf 17 -pix_fmt yuv420p -movflags +faststart " +
                "\"" + videoOnly.Replace("\"", "\\\"") + "\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            // If ffmpeg cannot start, recording stays false, so capture never begins and
            // OnApplicationQuit returns early.
            try { ff = Process.Start(psi); }
            catch (Exception e) { Debug.LogError("[Video] cannot start ffmpeg (" + ffmpegPath + "): " + e.Message); return; }
            var errLog = new System.Text.StringBuilder();
            // Standard error is read asynchronously so the pipe never fills; only the most recent
            // text is kept.
            ff.ErrorDataReceived += (s, a) => { if (a.Data != null) { lock (errLog) { errLog.AppendLine(a.Data); if (errLog.Length > 20000) errLog.Remove(0, 10000); } } };
            ff.BeginErrorReadLine();

            audioFile = new FileStream(outPath + ".audio.raw", FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
            recording = true;

            vthread = new Thread(() => {
                Stream stdin = ff.StandardInput.BaseStream;
                try {
                    // The loop ends once CompleteAdding is called and the queue is empty; closing
                    // stdin then tells ffmpeg the input is finished.
                    foreach (var buf in vq.GetConsumingEnumerable()) { stdin.Write(buf, 0, buf.Length); pool.Add(buf); }
                    stdin.Flush(); stdin.Close();
                }
                catch (Exception e) { Debug.LogError("[Video] writing to ffmpeg failed: " + e.Message); recording = false; }
            }) { IsBackground = true, Name = "VideoWriter" };
            athread = new Thread(() => {
                try {
                    foreach (var buf in aq.GetConsumingEnumerable()) audioFile.Write(buf, 0, buf.Length);
                    audioFile.Flush(); audioFile.Close();
                }
                catch (Exception e) { Debug.LogError("[Video] audio write failed: " + e.Message); }
            }) { IsBackground = true, Name = "AudioWriter" };
            vthread.Start(); athread.Start();

            // Tap the mixed output at the listener.
            var listener = FindObjectOfType<AudioListener>();
            if (listener != null) listener.gameObject.AddComponent<VideoAudioTap>();

            Debug.Log("[Video] recording " + W + "x" + H + " @ " + fps + " to " + outPath +
                      " (audio " + audioRate + " Hz)");
            StartCoroutine(CaptureLoop());
        }

        System.Collections.IEnumerator CaptureLoop() {
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            double interval = 1.0 / fps, next = 0;
            while (recording) {
                yield return new WaitForEndOfFrame();
                double now = Time.realtimeSinceStartupAsDouble;
                // With fps 30 the interval is about 0.033 s, so a game running at 60 fps gets
                // roughly every other frame captured.
                if (now < next) continue;   // already have this source frame
                // The schedule advances one interval per capture but never trails real time by
                // more than one interval, so after a stall capture resumes near the current time.
                next = Math.Max(next + interval, now - interval);
                tex.ReadPixels(new Rect(0, 0, W, H), 0, 0, false);
                var data = tex.GetRawTextureData<byte>();
                byte[] buf;
                // A missing or wrongly sized pooled buffer is replaced with a new one.
                if (!pool.TryTake(out buf) || buf.Length != data.Length) buf = new byte[data.Length];
                data.CopyTo(buf);
                if (videoT0 < 0) videoT0 = Stopwatch.GetTimestamp();
                // A dropped frame returns its buffer to the pool and is counted in the sync file.
                if (vq.TryAdd(buf)) framesIn++;
                else { framesDropped++; pool.Add(buf); }
            }
            Destroy(tex);
        }

        // Called from OnAudioFilterRead on the audio mixer thread.
        internal static void Audio(float[] data, int channels) {
            var r = inst;
            if (r == null || !r.recording) return;
            // Channel count is taken once, from the first block.
            if (r.audioT0 < 0) { r.audioT0 = Stopwatch.GetTimestamp(); r.audioCh = channels; }
            // Samples are copied as raw 4-byte floats in native byte order into a fresh array,
            // because the mixer reuses data after the callback.
            var buf = new byte[data.Length * 4];
            System.Buffer.BlockCopy(data, 0, buf, 0, buf.Length);
            r.aq.TryAdd(buf);   // drop audio if the disk can't keep up
        }

        void OnApplicationQuit() {
            // Nothing to finish if ffmpeg never started.
            if (!recording && ff == null) return;
            recording = false;
            // Completing both queues lets the writer loops end; threads are joined first so ffmpeg
            // sees end of input, then it gets up to three minutes to finish encoding.
            vq.CompleteAdding(); aq.CompleteAdding();
            if (vthread != null) vthread.Join(30000);
            if (athread != null) athread.Join(10000);
            if (ff != null) ff.WaitForExit(180000);

            var sync = new System.Text.StringBuilder();
            // Positive means audio began after the first video frame.
            double offset = (audioT0 < 0 || videoT0 < 0) ? 0 : Secs(audioT0 - videoT0);
            sync.AppendLine("sample_rate=" + audioRate);
            // Falls back to 2 when no audio block ever arrived.
            sync.AppendLine("channels=" + (audioCh > 0 ? audioCh : 2));
            sync.AppendLine("audio_offset_s=" + offset.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            sync.AppendLine("frames=" + framesIn + " dropped=" + framesDropped);
            File.WriteAllText(outPath + ".sync.txt", sync.ToString());

            var chf = new System.Text.StringBuilder();
            // One line per mark: seconds to one decimal, a tab, then the title.
            lock (chapters) foreach (var c in chapters)
                chf.AppendLine(c.Key.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "\t" + c.Value);
            File.WriteAllText(outPath + ".chapters.txt", chf.ToString());
            Debug.Log("[Video] done: " + framesIn + " frames, " + framesDropped + " dropped, audio offset " + offset.ToString("0.000"));
        }
    }

    /// Sees the game's actual mix output at the listener.
    public class VideoAudioTap : MonoBehaviour {
        /// <summary>
        /// Runs on the audio thread and leaves data unchanged, so the recorded audio matches what
        /// is played.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels) { VideoRecorder.Audio(data, channels); }
    }
}
