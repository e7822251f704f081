/*
 * Builds an ffmpeg command line from a ConversionOptions, runs it as a child process and turns
 * ffmpeg's stderr status lines into percentages. RunAsync first asks ffprobe for the input
 * duration and narrows it by the trim times. It then gets its arguments from BuildArguments, which
 * draws on VideoFilters, OverlayPosition, VideoCodec and the static Formats table of extension and
 * encoders per format. The two tool paths are the only instance state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using ConversioneVideo.Models;

namespace ConversioneVideo.Services
{
    /// <summary>
    /// Runs ffmpeg (and ffprobe for the duration) with the arguments built from ConversionOptions.
    /// </summary>
    public class FfmpegService
    {
        public string FfmpegPath { get; set; }
        public string FfprobePath { get; set; }

        // Formato -> estensione, encoder video (null: solo audio), encoder audio
        private static readonly Dictionary<OutputFormat, (string ext, string video, string audio)> Formats =
            new Dictionary<OutputFormat, (string, string, string)>
            {
                { OutputFormat.MP4_H264, (".mp4", "libx264", "aac") },
                { OutputFormat.MP4_H265, (".mp4", "libx265", "aac") },
                { OutputFormat.WEBM_VP9, (".webm", "libvpx-vp9", "libopus") },
                { OutputFormat.MKV_H264, (".mkv", "libx264", "aac") },
                { OutputFormat.AVI_MPEG4, (".avi", "mpeg4", "libmp3lame") },
                { OutputFormat.MOV_H264, (".mov", "libx264", "aac") },
                { OutputFormat.MP3, (".mp3", null, "libmp3lame") },
                { OutputFormat.WAV, (".wav", null, "pcm_s16le") },
            };

        // "time=00:01:02.50" nella riga di stato di ffmpeg
        private static readonly Regex TimeRx = new Regex(@"time=(\d+):(\d+):(\d+(?:\.\d+)?)");

        public FfmpegService(string ffmpegPath, string ffprobePath)
        {
            FfmpegPath = ffmpegPath;
            FfprobePath = ffprobePath;
        }

        /// <summary>
        /// ffmpeg is tested first, so with both missing only the ffmpeg message is given; err stays
        /// null on success.
        /// </summary>
        public bool CheckBinaries(out string err)
        {
            err = null;
            if (string.IsNullOrWhiteSpace(FfmpegPath) || !File.Exists(FfmpegPath))
                err = "ffmpeg was not found";
            else if (string.IsNullOrWhiteSpace(FfprobePath) || !File.Exists(FfprobePath))
                err = "ffprobe was not found";
            if (err == null) return true;

            err += ". Put ffmpeg.exe and ffprobe.exe next to the program, or in its ffmpeg\\ or ffmpeg\\bin\\ folder, " +
                   "or pick them with the FFmpeg... and FFprobe... buttons.";
            return false;
        }

        /// <summary>
        /// Output folder + input name + the format's extension. When that would be the input
        /// itself, "_converted" is added to the name.
        /// </summary>
        public static string SuggestOutputPath(ConversionOptions o)
        {
            string name = Path.GetFileNameWithoutExtension(o.InputPath);
            string ext = Formats[o.Format].ext;
            string path = Path.Combine(o.OutputFolder, name + ext);
            // Both sides are made absolute and compared ignoring case, so input C:\V\clip.mp4 with
            // folder C:\v and MP4 collides and gives clip_converted.mp4, while MKV gives clip.mkv.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(o.InputPath), StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(o.OutputFolder, name + "_converted" + ext);
            return path;
        }

        /// <summary>
        /// Converts o.InputPath to outputOverride (or the suggested path) and returns ffmpeg's exit
        /// code. Every line ffmpeg prints is reported; pct is -1 on lines that carry no time.
        /// Cancelling kills ffmpeg and throws OperationCanceledException.
        /// </summary>
        public async Task<int> RunAsync(ConversionOptions o, IProgress<(double pct, string line)> progress,
                                        CancellationToken ct, string outputOverride = null)
        {
            string output = string.IsNullOrWhiteSpace(outputOverride) ? SuggestOutputPath(o) : outputOverride;

            // Durata attesa: quella del file, tagliata da trim end e trim start
            double duration = await ProbeDurationAsync(o.InputPath, ct);
            // A 4 s file trimmed 00:00:01 to 00:00:03 gives min(4, 3) = 3, then minus 1 = 2 s,
            // which is the denominator of every percentage below.
            if (!string.IsNullOrWhiteSpace(o.TrimEnd)) duration = Math.Min(duration, ParseSeconds(o.TrimEnd));
            if (!string.IsNullOrWhiteSpace(o.TrimStart)) duration -= ParseSeconds(o.TrimStart);

            // ffmpeg writes its log and its time= status to stderr, so only that stream is
            // redirected.
            var psi = NewStartInfo(FfmpegPath, BuildArguments(o, output));
            psi.RedirectStandardError = true;

            using (var p = new Process { StartInfo = psi })
            {
                p.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null) return;
                    double pct = -1;
                    var m = TimeRx.Match(e.Data);
                    // A duration of 0, as when ffprobe gives no number, leaves every pct at -1
                    // instead of dividing by zero.
                    if (m.Success && duration > 0)
                    {
                        // For "time=00:01:02.50" this is 1*60 + 2.5 = 62.5 s, so against a 125 s
                        // duration pct is 50; the invariant culture keeps '.' as the decimal
                        // point.
                        double t = int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60
                                   + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                        // The status time can pass the expected length, so the value is capped at
                        // 100.
                        pct = Math.Min(100, t / duration * 100);
                    }
                    progress?.Report((pct, e.Data));
                };

                p.Start();
                p.BeginErrorReadLine();
                // Cancelling kills ffmpeg and its child processes, and errors from Kill are
                // ignored so the callback never throws. The registration ends before the process
                // is disposed.
                using (ct.Register(() => { try { p.Kill(true); } catch { } }))
                {
                    await p.WaitForExitAsync();
                }
                // A killed ffmpeg still exits with some code; throwing here tells a cancelled run
                // apart from a failed one, whose nonzero code is returned.
                ct.ThrowIfCancellationRequested();
                return p.ExitCode;
            }
        }

        private static List<string> BuildArguments(ConversionOptions o, string output)
        {
            // -nostdin stops ffmpeg from reading the console, and -y overwrites an existing output
            // without asking; the main file is input 0.
            var a = new List<string> { "-hide_banner", "-nostdin", "-y", "-i", o.InputPath };
            bool audioOnly = Formats[o.Format].video == null;
            bool watermark = !audioOnly && !string.IsNullOrWhiteSpace(o.WatermarkPath);
            if (watermark) a.AddRange(new[] { "-i", o.WatermarkPath });

            // Trim come opzioni di output: i tempi restano quelli del file, anche per i sottotitoli
            if (!string.IsNullOrWhiteSpace(o.TrimStart)) a.AddRange(new[] { "-ss", o.TrimStart });
            // Both go after the inputs, so they act on the output, and -to is a position in the
            // file, not a length.
            if (!string.IsNullOrWhiteSpace(o.TrimEnd)) a.AddRange(new[] { "-to", o.TrimEnd });

            if (audioOnly) a.Add("-vn");
            else
            {
                var vf = VideoFilters(o);
                // The trailing '?' makes the map optional, so an input with no video stream maps
                // nothing instead of failing.
                string vmap = "0:v:0?";
                if (watermark)
                {
                    // Percent becomes alpha: 70 gives "0.7", 100 gives "1", 5 gives "0.05".
                    string alpha = (o.WatermarkOpacity / 100.0).ToString("0.##", CultureInfo.InvariantCulture);
                    // One graph carries both the ordinary filters and the overlay. The main video
                    // runs the chain into [base]; "null" passes frames unchanged when there is no
                    // chain. The watermark becomes RGBA with its alpha scaled into [wm], and
                    // overlay puts [wm] on [base] as [v].
                    a.AddRange(new[] { "-filter_complex",
                        $"[0:v]{(vf.Count > 0 ? string.Join(",", vf) : "null")}[base];" +
                        $"[1:v]format=rgba,colorchannelmixer=aa={alpha}[wm];" +
                        $"[base][wm]overlay={OverlayPosition(o.WatermarkPosition)}[v]" });
                    vmap = "[v]";
                }
                else if (vf.Count > 0) a.AddRange(new[] { "-vf", string.Join(",", vf) });
                // An explicit -map turns off ffmpeg's own stream choice, so audio has to be mapped
                // as well.
                a.AddRange(new[] { "-map", vmap });
                if (!o.Mute) a.AddRange(new[] { "-map", "0:a:0?" });

                if (IsSet(o.FrameRate)) a.AddRange(new[] { "-r", o.FrameRate });
                if (o.ForceYuv420p) a.AddRange(new[] { "-pix_fmt", "yuv420p" });
                a.AddRange(VideoCodec(o));
            }

            if (o.Mute) a.Add("-an");
            else
            {
                a.AddRange(new[] { "-c:a", Formats[o.Format].audio });
                if (IsSet(o.AudioBitrateKbps)) a.AddRange(new[] { "-b:a", o.AudioBitrateKbps + "k" });
                if (IsSet(o.SampleRate)) a.AddRange(new[] { "-ar", o.SampleRate });
                // Any set value other than "Mono", such as "Stereo", gives two channels.
                if (IsSet(o.Channels)) a.AddRange(new[] { "-ac", o.Channels == "Mono" ? "1" : "2" });

                var af = new List<string>();
                // Each nonzero setting adds one filter, in the order volume, bass, mid, treble;
                // VolumeDb -12 gives volume=-12dB, about a quarter of the amplitude.
                if (o.VolumeDb != 0) af.Add($"volume={o.VolumeDb}dB");
                if (o.EqBassDb != 0) af.Add($"bass=g={o.EqBassDb}");
                if (o.EqMidDb != 0) af.Add($"equalizer=f=1000:t=q:w=1:g={o.EqMidDb}");
                if (o.EqTrebleDb != 0) af.Add($"treble=g={o.EqTrebleDb}");
                if (af.Count > 0) a.AddRange(new[] { "-af", string.Join(",", af) });
            }

            a.Add(output);
            return a;
        }

        // Scala, rotazione e sottotitoli, in quest'ordine
        private static List<string> VideoFilters(ConversionOptions o)
        {
            var vf = new List<string>();
            int w = 0, h = 0;
            // Original keeps both sides at 0 and adds no scale. Custom 160 by 0 gives
            // scale=160:-2, where -2 keeps the aspect at an even size, so 320x240 becomes 160x120.
            if (o.ResolutionMode == ResolutionMode.Preset) { w = o.PresetWidth; h = o.PresetHeight; }
            else if (o.ResolutionMode == ResolutionMode.Custom) { w = o.CustomWidth; h = o.CustomHeight; }
            // Un lato a 0 segue l'altro mantenendo le proporzioni
            if (w > 0 || h > 0) vf.Add($"scale={(w > 0 ? w : -2)}:{(h > 0 ? h : -2)}");

            // Rotation follows scaling, so 160x120 turned a quarter comes out 120x160. Subtitles
            // come after it, so they are drawn on the turned frame; None adds nothing.
            switch (o.RotationFlip)
            {
                case RotationFlip.Rotate90CW: vf.Add("transpose=clock"); break;
                case RotationFlip.Rotate90CCW: vf.Add("transpose=cclock"); break;
                case RotationFlip.Rotate180: vf.Add("hflip,vflip"); break;
                case RotationFlip.FlipHorizontal: vf.Add("hflip"); break;
                case RotationFlip.FlipVertical: vf.Add("vflip"); break;
            }

            // Nel filtro ':' separa le opzioni: "C:\x.srt" diventa 'C\:/x.srt'
            if (!string.IsNullOrWhiteSpace(o.SubtitlePath))
                vf.Add($"subtitles='{o.SubtitlePath.Replace('\\', '/').Replace(":", "\\:")}'");
            return vf;
        }

        /// <summary>
        /// W and H are the main video's size, w and h the watermark's, with a 10 px margin. Any
        /// other text gives top-right; Bottom-Left on 320x240 with a 40x30 mark lands at x 10, y
        /// 240-30-10 = 200.
        /// </summary>
        private static string OverlayPosition(string position)
        {
            switch (position)
            {
                case "Top-Left": return "10:10";
                case "Bottom-Left": return "10:H-h-10";
                case "Bottom-Right": return "W-w-10:H-h-10";
                default: return "W-w-10:10";
            }
        }

        private static string[] VideoCodec(ConversionOptions o)
        {
            // Bitrate, oppure CRF (qscale per MPEG-4), per Low / Medium / High
            int level = (int)o.QualityLevel;
            // The level indexes each three-value table in enum order, Low 0, Medium 1, High 2. A
            // lower CRF or q:v means higher quality, so High with libx264 gives -crf 18. Bitrate
            // mode uses the same rates for every encoder.
            string enc = Formats[o.Format].video;
            var a = new List<string> { "-c:v", enc };
            // For libvpx-vp9 the extra -b:v 0 selects constant-quality mode; libx264, used by the
            // MP4, MKV and MOV H.264 formats, takes the last branch.
            if (o.QualityMode == QualityMode.BitrateKbps) a.AddRange(new[] { "-b:v", new[] { "1000k", "2500k", "5000k" }[level] });
            else if (enc == "libx265") a.AddRange(new[] { "-crf", new[] { "32", "28", "23" }[level] });
            else if (enc == "libvpx-vp9") a.AddRange(new[] { "-crf", new[] { "40", "32", "24" }[level], "-b:v", "0" });
            else if (enc == "mpeg4") a.AddRange(new[] { "-q:v", new[] { "8", "5", "3" }[level] });
            else a.AddRange(new[] { "-crf", new[] { "28", "23", "18" }[level] });
            return a.ToArray();
        }

        // Combo values kept as text: "Original" (or nothing) means leave as it is
        private static bool IsSet(string comboValue)
        {
            return !string.IsNullOrWhiteSpace(comboValue) && comboValue != "Original";
        }

        // "hh:mm:ss", "mm:ss" o secondi, con decimali. Un testo non valido vale 0 qui, e ffmpeg lo rifiuta
        // con il suo errore nel log.
        private static double ParseSeconds(string time)
        {
            // Each field shifts the running total by 60: "01:02:03.5" is ((1*60)+2)*60+3.5 =
            // 3723.5, and both "1:30" and "90" are 90. An unreadable field counts as 0 but still
            // shifts the fields before it.
            double s = 0;
            foreach (var part in time.Trim().Split(':'))
            {
                double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v);
                s = s * 60 + v;
            }
            return s;
        }

        private async Task<double> ProbeDurationAsync(string input, CancellationToken ct)
        {
            var psi = NewStartInfo(FfprobePath, new List<string>
            {
                "-v", "error", "-show_entries", "format=duration", "-of", "default=nw=1:nk=1", input
            });
            psi.RedirectStandardOutput = true;
            using (var p = Process.Start(psi))
            {
                string text = await p.StandardOutput.ReadToEndAsync(ct);
                await p.WaitForExitAsync(ct);
                // Any text that is not a number gives 0, and RunAsync then reports no percentages.
                return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
            }
        }

        private static ProcessStartInfo NewStartInfo(string exe, List<string> args)
        {
            // Runs without a shell or a console window; ArgumentList quotes each entry, so a path
            // with spaces passes as one argument.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            return psi;
        }
    }
}
