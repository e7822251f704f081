/*
 * Runs FfmpegService end to end against the real ffmpeg and ffprobe found on PATH. The Clips
 * fixture generates the inputs once for the class and deletes them afterwards. Each test converts
 * with RunAsync into that folder, then checks the result by probing stream fields, decoding raw
 * pixels or samples, or searching the settings x264 stores in the file. Tool runs each such
 * command and fails the test on a nonzero exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xunit;

using ConversioneVideo.Models;
using ConversioneVideo.Services;

namespace ConversioneVideo.Tests
{
    /// <summary>
    /// Clips made once with ffmpeg's lavfi sources: 4 s of black 320x240 with a 440 Hz tone, a red
    /// 40x30 watermark and a subtitle file in a folder whose name has a ':'.
    /// </summary>
    public class Clips : IDisposable
    {
        /// <summary>
        /// A fresh temp folder per fixture; everything the tests write lands here and is removed by
        /// Dispose.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("cv-tests").FullName;
        public string Clip => Path.Combine(Dir, "clip.mp4");
        public string Watermark => Path.Combine(Dir, "wm.png");
        /// <summary>
        /// The ':' in the folder name exercises the escaping of the subtitles filter path.
        /// </summary>
        public string Subs => Path.Combine(Dir, "a:b", "subs.srt");

        public Clips()
        {
            // Two lavfi inputs go into one file: 4 s of video at 25 fps and a stereo tone (-ac 2).
            FfmpegServiceTests.Tool("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=c=black:size=320x240:rate=25:duration=4",
                "-f", "lavfi", "-i", "sine=f=440:sample_rate=44100:duration=4", "-ac", "2", "-c:v", "libx264", "-pix_fmt", "yuv420p", Clip);
            FfmpegServiceTests.Tool("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=c=red:size=40x30", "-frames:v", "1", Watermark);
            Directory.CreateDirectory(Path.GetDirectoryName(Subs));
            // One cue covers the whole clip, so any frame shows the text.
            File.WriteAllText(Subs, "1\n00:00:00,000 --> 00:00:04,000\nHELLO SUBTITLES\n");
        }

        public void Dispose() => Directory.Delete(Dir, true);
    }

    public class FfmpegServiceTests : IClassFixture<Clips>
    {
        private readonly Clips _clips;
        /// <summary>
        /// xUnit builds a new class instance for each test, so the tools are looked up on PATH each
        /// time.
        /// </summary>
        private readonly FfmpegService _svc = new FfmpegService(Which("ffmpeg"), Which("ffprobe"));

        public FfmpegServiceTests(Clips clips) { _clips = clips; }

        [Theory]
        [InlineData(OutputFormat.MP4_H264, ".mp4", "h264", "aac")]
        [InlineData(OutputFormat.MP4_H265, ".mp4", "hevc", "aac")]
        [InlineData(OutputFormat.WEBM_VP9, ".webm", "vp9", "opus")]
        [InlineData(OutputFormat.MKV_H264, ".mkv", "h264", "aac")]
        [InlineData(OutputFormat.AVI_MPEG4, ".avi", "mpeg4", "mp3")]
        [InlineData(OutputFormat.MOV_H264, ".mov", "h264", "aac")]
        [InlineData(OutputFormat.MP3, ".mp3", null, "mp3")]
        [InlineData(OutputFormat.WAV, ".wav", null, "pcm_s16le")]
        public async Task EachFormatMakesItsFile(OutputFormat format, string ext, string video, string audio)
        {
            var o = Options(format);
            o.OutputFolder = Path.Combine(_clips.Dir, "out-" + format);
            Directory.CreateDirectory(o.OutputFolder);
            string output = FfmpegService.SuggestOutputPath(o);

            Assert.Equal(0, await _svc.RunAsync(o, null, CancellationToken.None, outputOverride: output));

            Assert.Equal(Path.Combine(o.OutputFolder, "clip" + ext), output);
            // Audio-only formats have no video stream, so the probe is empty and GetValueOrDefault
            // gives the expected null.
            Assert.Equal(video, Probe(output, "v").GetValueOrDefault("codec_name"));
            Assert.Equal(audio, Probe(output, "a")["codec_name"]);
        }

        [Fact]
        public async Task VideoOptionsShowInOutputAndProgressFollowsTrim()
        {
            var o = Options(OutputFormat.MP4_H264);
            o.ResolutionMode = ResolutionMode.Custom;
            o.CustomWidth = 160;                    // height 0 keeps the aspect: 160x120
            o.RotationFlip = RotationFlip.Rotate90CW;
            o.FrameRate = "10";
            o.TrimStart = "00:00:01";
            o.TrimEnd = "00:00:03";
            o.Mute = true;
            o.QualityMode = QualityMode.BitrateKbps;
            o.QualityLevel = QualityLevel.Low;
            var progress = new Reports();

            string output = await Convert(o, "video.mp4", progress);

            var v = Probe(output, "v");
            // Scaled to 160x120 and then turned a quarter, the clip comes out 120 wide and 160
            // high.
            Assert.Equal(("120", "160", "10/1"), (v["width"], v["height"], v["r_frame_rate"]));
            // Trimming from 1 s to 3 s leaves about 2 s.
            Assert.InRange(double.Parse(v["duration"], System.Globalization.CultureInfo.InvariantCulture), 1.9, 2.1);
            Assert.False(Probe(output, "a").ContainsKey("codec_name"));
            // Bitrate mode at Low asks for 1000k, which x264 records as an average-bitrate
            // setting.
            Assert.Matches("rc=abr .*bitrate=1000 ", X264Settings(output));
            // ffmpeg's last time= trails the end by a few frames; over the whole 4 s clip it would stay under 50%
            Assert.InRange(progress.Items.Max(r => r.pct), 75, 100);
            // Lines without a time, such as the stream listing, arrive with pct -1.
            Assert.Contains(progress.Items, r => r.pct < 0 && r.line.Contains("Stream"));
        }

        [Fact]
        public async Task AudioOptionsShowInOutput()
        {
            var o = Options(OutputFormat.MP3);
            o.Channels = "Mono";
            o.SampleRate = "22050";
            o.AudioBitrateKbps = "96";
            o.VolumeDb = -12;
            o.EqBassDb = -3; o.EqMidDb = 2; o.EqTrebleDb = -2;

            string output = await Convert(o, "audio.mp3");

            var a = Probe(output, "a");
            // ffprobe reports the bitrate in bit/s, so 96k shows as 96000.
            Assert.Equal(("1", "22050", "96000"), (a["channels"], a["sample_rate"], a["bit_rate"]));
            // Both files are decoded to mono 16-bit PCM on stdout and their peaks compared; the
            // range leaves room for the EQ and the encoder around the volume's 0.25.
            double ratio = (double)Tool("ffmpeg", "-v", "error", "-i", output, "-f", "s16le", "-ac", "1", "-").Peak()
                           / Tool("ffmpeg", "-v", "error", "-i", _clips.Clip, "-f", "s16le", "-ac", "1", "-").Peak();
            Assert.InRange(ratio, 0.1, 0.5);        // -12 dB is 0.25
        }

        [Fact]
        public async Task WatermarkAndSubtitlesAreBurnedIn()
        {
            var o = Options(OutputFormat.MKV_H264);
            o.WatermarkPath = _clips.Watermark;
            o.WatermarkPosition = "Bottom-Left";
            o.WatermarkOpacity = 100;
            o.SubtitlePath = _clips.Subs;
            o.QualityLevel = QualityLevel.High;

            string output = await Convert(o, "burned.mkv");

            // Decodes the frame at 1 s as packed RGB, 3 bytes per pixel, 320 pixels wide since
            // nothing is scaled.
            byte[] rgb = Tool("ffmpeg", "-v", "error", "-ss", "1", "-i", output, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-");
            // The offset of (x, y) is (y*320 + x)*3, so (30, 215) starts at byte 206490.
            Func<int, int, byte[]> pixel = (x, y) => rgb.Skip((y * 320 + x) * 3).Take(3).ToArray();
            // Bottom-Left puts the 40x30 mark at x 10 to 49 and y 200 to 229, so (30, 215) lies
            // inside it.
            var red = pixel(30, 240 - 25);          // inside the 40x30 image, 10 px from the corner
            Assert.True(red[0] > 200 && red[1] < 60 && red[2] < 60, string.Join(",", red));
            // The top-right corner, the default position, stays black, which shows the position
            // setting was applied.
            Assert.True(pixel(290, 25).All(c => c < 30));
            // The black clip has nothing bright but the subtitle text near the bottom center
            int bright = Enumerable.Range(200, 35).Sum(y => Enumerable.Range(80, 160).Count(x => pixel(x, y)[0] > 150));
            Assert.True(bright > 20, $"{bright} bright pixels");
            // High with libx264 means -crf 18.
            Assert.Contains("crf=18.0", X264Settings(output));
        }

        [Fact]
        public async Task CancelKillsFfmpeg()
        {
            string input = Path.Combine(_clips.Dir, "long.mp4");
            // This 30 s clip, upscaled below to 1920x1080 with libx265, is the input that gets
            // cancelled.
            Tool("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25:duration=30", "-c:v", "libx264", "-preset", "ultrafast", input);
            var o = Options(OutputFormat.MP4_H265);
            o.InputPath = input;
            o.ResolutionMode = ResolutionMode.Preset;
            o.PresetWidth = 1920; o.PresetHeight = 1080;
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            var watch = Stopwatch.StartNew();

            // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Convert(o, "long-out.mp4", null, cts.Token));

            // Finishing well under 10 s shows ffmpeg was killed rather than left to run.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), watch.Elapsed.ToString());
        }

        [Fact]
        public void CheckBinariesRefusesMissingTools()
        {
            Assert.True(_svc.CheckBinaries(out _));
            // One service has an empty ffmpeg path, the other an ffprobe path that does not exist.
            foreach (var svc in new[] { new FfmpegService("", Which("ffprobe")), new FfmpegService(Which("ffmpeg"), "/nowhere/ffprobe") })
            {
                Assert.False(svc.CheckBinaries(out string err));
                // The expected message depends on which path is bad, since ffmpeg is checked
                // first.
                Assert.StartsWith(svc.FfmpegPath == "" ? "ffmpeg was not found" : "ffprobe was not found", err);
            }
        }

        [Fact]
        public void SuggestedOutputIsNeverTheInput()
        {
            var o = Options(OutputFormat.MP4_H264);
            o.OutputFolder = _clips.Dir;
            // clip.mp4 in the same folder with MP4 would be the input itself, so _converted is
            // added; MKV differs by extension.
            Assert.Equal(Path.Combine(_clips.Dir, "clip_converted.mp4"), FfmpegService.SuggestOutputPath(o));
            o.Format = OutputFormat.MKV_H264;
            Assert.Equal(Path.Combine(_clips.Dir, "clip.mkv"), FfmpegService.SuggestOutputPath(o));
        }

        [Fact]
        public void PresetKeepsEveryOptionOnItsOwnCopy()
        {
            // Every property gets a non-default value, so the round trip cannot pass on defaults
            // alone.
            var o = new ConversionOptions
            {
                InputPath = "in.avi", OutputFolder = "out", Format = OutputFormat.WEBM_VP9, QualityMode = QualityMode.BitrateKbps,
                QualityLevel = QualityLevel.High, ResolutionMode = ResolutionMode.Preset, PresetWidth = 1280, PresetHeight = 720,
                CustomWidth = 3, CustomHeight = 4, FrameRate = "25", RotationFlip = RotationFlip.FlipVertical, ForceYuv420p = false,
                SubtitlePath = "s.srt", Mute = true, AudioBitrateKbps = "128", SampleRate = "48000", Channels = "Stereo", VolumeDb = 5,
                EqBassDb = 1, EqMidDb = 2, EqTrebleDb = 3, WatermarkPath = "w.png", WatermarkPosition = "Bottom-Right",
                WatermarkOpacity = 40, TrimStart = "00:00:01", TrimEnd = "00:00:09"
            };
            var store = new PresetStore();
            // The store holds a clone, and its independence is checked at the end.
            store.Items.Add(new Preset { Name = "Mine", Options = ConversionOptions.Clone(o) });
            var xs = new XmlSerializer(typeof(PresetStore));
            var buffer = new MemoryStream();
            xs.Serialize(buffer, store);
            buffer.Position = 0;
            var back = ((PresetStore)xs.Deserialize(buffer)).Items.Single();
            var fresh = new ConversionOptions();

            Assert.Equal("Mine", back.Name);
            // Reflection covers every public property, so a new option is checked without changing
            // the test.
            foreach (var p in typeof(ConversionOptions).GetProperties())
            {
                Assert.Equal(p.GetValue(o), p.GetValue(back.Options));
                Assert.NotEqual(p.GetValue(o), p.GetValue(fresh));   // every option above was really set
            }
            // Changing the stored copy leaves the original untouched.
            store.Items[0].Options.Format = OutputFormat.WAV;
            Assert.Equal(OutputFormat.WEBM_VP9, o.Format);
        }

        // --- helpers ---

        private ConversionOptions Options(OutputFormat format)
        {
            return new ConversionOptions { InputPath = _clips.Clip, OutputFolder = _clips.Dir, Format = format };
        }

        private async Task<string> Convert(ConversionOptions o, string name, Reports progress = null, CancellationToken ct = default)
        {
            string output = Path.Combine(_clips.Dir, name);
            Assert.Equal(0, await _svc.RunAsync(o, progress, ct, outputOverride: output));
            return output;
        }

        // x264 writes the settings it encoded with into the stream
        private static string X264Settings(string file) => System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(file));

        /// <summary>
        /// Reads the chosen fields of the streams picked by "v" or "a" as key=value lines into a
        /// dictionary. No matching stream gives an empty dictionary, and Split with a limit of 2
        /// keeps any '=' inside a value.
        /// </summary>
        private static Dictionary<string, string> Probe(string file, string stream)
        {
            string text = System.Text.Encoding.UTF8.GetString(Tool("ffprobe", "-v", "error", "-select_streams", stream, "-show_entries",
                "stream=codec_name,width,height,r_frame_rate,channels,sample_rate,bit_rate,duration", "-of", "default=nw=1", file));
            return text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
        }

        internal static byte[] Tool(string exe, params string[] args)
        {
            // Only stdout is captured; stderr goes to the test's own console.
            var psi = new ProcessStartInfo(Which(exe)) { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi))
            using (var ms = new MemoryStream())
            {
                // All of stdout is drained before waiting, so large raw frames or PCM cannot block
                // the tool on a full pipe.
                p.StandardOutput.BaseStream.CopyTo(ms);
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, exe + " " + string.Join(" ", args));
                return ms.ToArray();
            }
        }

        private static string Which(string exe)
        {
            // Picks the first PATH folder holding a file of exactly that name; First throws when
            // none does, and the test fails.
            return Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                .Select(d => Path.Combine(d, exe)).First(File.Exists);
        }

        /// <summary>
        /// A ConcurrentQueue is used because RunAsync reports from stderr event threads.
        /// </summary>
        private class Reports : IProgress<(double pct, string line)>
        {
            public readonly ConcurrentQueue<(double pct, string line)> Items = new ConcurrentQueue<(double pct, string line)>();
            public void Report((double pct, string line) value) => Items.Enqueue(value);
        }
    }

    /// <summary>
    /// Each pair of bytes is one sample. The division drops an odd trailing byte, and empty input
    /// makes Max throw.
    /// </summary>
    internal static class Pcm
    {
        // Largest absolute sample of 16-bit little-endian PCM
        public static int Peak(this byte[] s16) =>
            Enumerable.Range(0, s16.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(s16, i * 2)));
    }
}
