/*
 * Runs a WPF front end that converts one media file, or a queue of files, through external ffmpeg
 * and ffprobe executables. The constructor looks for the tools next to the running executable,
 * builds the FfmpegService, fills the combo boxes and loads saved preset names. Each conversion
 * takes its options from ReadOptionsFromUI and its output path from
 * FfmpegService.SuggestOutputPath. A single run and a queue run share the _cts field, which is
 * non-null only while one of them is going. UpdateButtonsState reads that field together with the
 * queue count to decide which buttons are enabled. Presets are named ConversionOptions kept in one
 * XML file, which is read again from disk on every load, save and apply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System.Reflection;
using System.Xml.Serialization;

using ConversioneVideo.Models;
using ConversioneVideo.Services;

namespace ConversioneVideo
{
    public partial class MainWindow : Window
    {
        // === Services & state ===
        private FfmpegService _svc;
        /// <summary>
        /// Doubles as the "converting" flag: UpdateButtonsState treats non-null as a run in
        /// progress. It must therefore be set before a run starts and cleared after it, while its
        /// token is what gets passed to RunAsync.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Bound to lvQueue in InitUI. Each QueueItem carries the Options captured when it was
        /// added, and the queue run reads only those, never the current state of the form.
        /// </summary>
        private readonly ObservableCollection<QueueItem> _queue = new ObservableCollection<QueueItem>();
        /// <summary>
        /// Set once in the constructor to presets.xml under the roaming application-data folder.
        /// Every preset read and write uses this path.
        /// </summary>
        private string _presetsPath;

        // Ctor
        public MainWindow()
        {
            InitializeComponent();
            Title = "Video Converter – Free Video Converter Offline";

            // Presets path
            _presetsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ConversioneVideo", "presets.xml");
            // Creating the folder up front means the first SavePreset never meets a missing
            // directory. SavePreset creates it again before writing anyway.
            Directory.CreateDirectory(Path.GetDirectoryName(_presetsPath));

            // Autodiscovery (prima del servizio FFmpeg)
            var found = AutoDetectFfTools();

            // The service may receive empty strings here when a tool was not found. A missing tool
            // only comes to light when a run calls CheckBinaries, and the two pick buttons can
            // replace either path later.
            _svc = new FfmpegService(found.ff, found.fp);

            // UI init
            InitUI();

            // enable/disable toolbar buttons as queue changes
            _queue.CollectionChanged += (s, e) => UpdateButtonsState();
            // Needed once here because the CollectionChanged handler only fires on later changes.
            // This gives the buttons their state for an empty queue with no run going.
            UpdateButtonsState();

            // Only preset names go into cmbPresets here; the options themselves are read from the
            // file again when a preset is applied.
            LoadPresets();
            UpdateStatus("Ready.");
        }

        /// <summary>
        /// Cerca ffmpeg e ffprobe accanto all'eseguibile o nelle sottocartelle più comuni.
        /// </summary>
        private (string ff, string fp) AutoDetectFfTools()
        {
            // eseguibile corrente (.exe in esecuzione)
            var exe = Process.GetCurrentProcess().MainModule?.FileName
                      ?? Assembly.GetExecutingAssembly().Location;
            // This is the folder of the running executable, or of the assembly when MainModule has
            // no file name. If it ends up empty, Path.Combine yields bare relative names, so the
            // candidates are looked up in the current directory.
            var baseDir = System.IO.Path.GetDirectoryName(exe) ?? "";

            // posizioni comuni del pacchetto "essentials"
            var ffmCandidates = new[]
            {
                System.IO.Path.Combine(baseDir, "ffmpeg.exe"),
                System.IO.Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe"),
                System.IO.Path.Combine(baseDir, "ffmpeg", "bin", "ffmpeg.exe")
            };
            var ffpCandidates = new[]
            {
                System.IO.Path.Combine(baseDir, "ffprobe.exe"),
                System.IO.Path.Combine(baseDir, "ffmpeg", "ffprobe.exe"),
                System.IO.Path.Combine(baseDir, "ffmpeg", "bin", "ffprobe.exe")
            };

            // The first candidate that exists wins, in the order listed: next to the exe, then
            // ffmpeg\, then ffmpeg\bin\. A tool that is not found becomes an empty string, not
            // null. The two tools are searched independently, so they may come from different
            // folders.
            var ff = ffmCandidates.FirstOrDefault(System.IO.File.Exists) ?? "";
            var fp = ffpCandidates.FirstOrDefault(System.IO.File.Exists) ?? "";

            return (ff, fp);
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the URI with its default handler. Setting
            // Handled stops the Hyperlink from trying to navigate on its own.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        // === Enable/disable common buttons ===
        private void UpdateButtonsState()
        {
            bool hasQueue = _queue != null && _queue.Count > 0;
            // Resulting states: with an empty queue and no run, only Start is enabled. With a
            // non-empty queue and no run, Start Queue and Cancel are enabled. During any run, both
            // Start buttons are off and Cancel is on.
            bool converting = _cts != null;
            btnStart.IsEnabled = !hasQueue && !converting;   // if the queue is empty, "Start" enabled
            btnStartQueue.IsEnabled = hasQueue && !converting;
            btnCancel.IsEnabled = hasQueue || converting; // you can cancel when the queue is filled or a run is going
        }

        // === Initialization UI ===
        private void InitUI()
        {
            // Formats
            cmbFormat.Items.Add(new ComboBoxItem { Content = "MP4 (H.264)", Tag = OutputFormat.MP4_H264 });
            cmbFormat.Items.Add(new ComboBoxItem { Content = "MP4 (H.265)", Tag = OutputFormat.MP4_H265 });
            cmbFormat.Items.Add(new ComboBoxItem { Content = "WEBM (VP9)", Tag = OutputFormat.WEBM_VP9 });
            cmbFormat.Items.Add(new ComboBoxItem { Content = "MKV (H.264)", Tag = OutputFormat.MKV_H264 });
            cmbFormat.Items.Add(new ComboBoxItem { Content = "AVI (MPEG-4)", Tag = OutputFormat.AVI_MPEG4 });
            cmbFormat.Items.Add(new ComboBoxItem { Content = "MOV (H.264)", Tag = OutputFormat.MOV_H264 });
            cmbFormat.Items.Add(new ComboBoxItem { Content = "MP3 (audio)", Tag = OutputFormat.MP3 });
            cmbFormat.Items.Add(new ComboBoxItem { Content = "WAV (audio)", Tag = OutputFormat.WAV });
            // Index 0 is MP4 (H.264); the quick-profile handlers select that format by index 0.
            // The Tag holds the OutputFormat value that ReadOptionsFromUI casts back and
            // SelectComboByTag compares with Equals.
            cmbFormat.SelectedIndex = 0;

            // Preset resolutions
            cmbPresetRes.Items.Add("426×240");
            cmbPresetRes.Items.Add("640×360");
            cmbPresetRes.Items.Add("854×480");
            cmbPresetRes.Items.Add("1280×720");
            cmbPresetRes.Items.Add("1920×1080");
            cmbPresetRes.Items.Add("1080×1920 (vertical)");
            // Index 4 is 1920×1080. These strings use the × sign, and ParseWxH, ApplyOptionsToUI
            // and the quick profiles all depend on matching them exactly.
            cmbPresetRes.SelectedIndex = 4;

            // FPS & Rotate
            cmbFps.Items.Add("Original");
            // Frame rates are plain strings, and ReadOptionsFromUI stores the selected one
            // unchanged, so "Original" reaches the options as text.
            foreach (var f in new[] { "24", "25", "30", "50", "60" }) cmbFps.Items.Add(f);
            cmbFps.SelectedIndex = 0;

            // The items are enum member names. ReadOptionsFromUI turns them back with Enum.Parse,
            // and ApplyOptionsToUI selects them by ToString, so both depend on the display text
            // being the exact member name.
            foreach (RotationFlip rf in Enum.GetValues(typeof(RotationFlip)))
                cmbRotate.Items.Add(rf.ToString());
            cmbRotate.SelectedIndex = 0;

            // Audio
            cmbABitrate.Items.Add("Original");
            // Like fps, the bitrate, sample rate and channel lists keep "Original" as a text value
            // that is stored as is in the options.
            foreach (var b in new[] { "96", "128", "160", "192", "256", "320" }) cmbABitrate.Items.Add(b);
            cmbABitrate.SelectedIndex = 0;

            cmbASample.Items.Add("Original");
            foreach (var r in new[] { "22050", "44100", "48000" }) cmbASample.Items.Add(r);
            cmbASample.SelectedIndex = 0;

            cmbAChannels.Items.Add("Original");
            cmbAChannels.Items.Add("Mono");
            cmbAChannels.Items.Add("Stereo");
            cmbAChannels.SelectedIndex = 0;

            // Watermark
            foreach (var p in new[] { "Top-Left", "Top-Right", "Bottom-Left", "Bottom-Right" })
                cmbWmPos.Items.Add(p);
            // Index 1 selects Top-Right as the default watermark position.
            cmbWmPos.SelectedIndex = 1;

            // Queue binding
            lvQueue.ItemsSource = _queue;

            // Slider readouts
            sldVolume.ValueChanged += (s, e) => lblVolDb.Text = $"{(int)sldVolume.Value} dB";
            // The (int) cast truncates toward zero, so a value of -2.7 shows as -2 dB.
            // ReadOptionsFromUI uses the same cast, so the label matches the value that is sent.
            sldBass.ValueChanged += (s, e) => lblBass.Text = $"{(int)sldBass.Value} dB";
            sldMid.ValueChanged += (s, e) => lblMid.Text = $"{(int)sldMid.Value} dB";
            sldTreble.ValueChanged += (s, e) => lblTreble.Text = $"{(int)sldTreble.Value} dB";
            sldWmOpacity.ValueChanged += (s, e) => lblWmOpacity.Text = $"{(int)sldWmOpacity.Value}%";

            // ValueChanged does not fire for the starting values, so the labels are set by hand.
            // These texts are only correct while the sliders start at 0 dB and 70%.
            lblVolDb.Text = "0 dB"; lblBass.Text = "0 dB"; lblMid.Text = "0 dB"; lblTreble.Text = "0 dB";
            lblWmOpacity.Text = "70%";
        }

        // === Presets ===
        private void LoadPresets()
        {
            // Clearing first keeps the reload after SavePreset from listing names twice. A missing
            // file leaves the list empty.
            cmbPresets.Items.Clear();
            if (!File.Exists(_presetsPath)) return;
            // Any read or parse error is swallowed and leaves the list empty, so a bad file does
            // not stop the window from opening.
            try
            {
                var xs = new XmlSerializer(typeof(PresetStore));
                using (var fs = File.OpenRead(_presetsPath))
                {
                    var store = (PresetStore)xs.Deserialize(fs);
                    foreach (var p in store.Items) cmbPresets.Items.Add(p.Name);
                }
            }
            catch { }
        }

        private void SavePreset(string name, ConversionOptions opts)
        {
            // The method starts from an empty store and replaces it with the file's content when
            // that can be read. If the file cannot be read, the save below overwrites it with a
            // store that holds only the new preset.
            var store = new PresetStore();
            if (File.Exists(_presetsPath))
            {
                try
                {
                    var xs = new XmlSerializer(typeof(PresetStore));
                    using (var fs = File.OpenRead(_presetsPath))
                    {
                        store = (PresetStore)xs.Deserialize(fs);
                    }
                }
                catch { }
            }

            // Names are compared ignoring case, so saving "web" when "Web" exists replaces that
            // entry. The new entry then goes to the end of the list.
            var existing = store.Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) store.Items.Remove(existing);

            store.Items.Add(new Preset { Name = name, Options = ConversionOptions.Clone(opts) });

            try
            {
                var xs = new XmlSerializer(typeof(PresetStore));
                Directory.CreateDirectory(Path.GetDirectoryName(_presetsPath));
                // File.Create truncates an existing file, so the whole store is written out each
                // time.
                using (var fs = File.Create(_presetsPath))
                {
                    xs.Serialize(fs, store);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save preset: " + ex.Message);
                // Returning here leaves the combo and its selection as they were.
                return;
            }

            // The combo is reloaded from disk, then the new name is selected. Because the caller
            // passes a trimmed name, the stored name and the combo item are the same string.
            LoadPresets();
            cmbPresets.SelectedItem = name;
        }

        // === Helpers UI <-> Options ===
        private ConversionOptions ReadOptionsFromUI()
        {
            // Every combo box read below casts SelectedItem, so each one needs a selection.
            // cmbQualityMode, cmbQualityLevel and cmbResMode are read as ComboBoxItems with string
            // Tags, and the rest as plain strings.
            var opt = new ConversionOptions();

            opt.InputPath = txtInput.Text;
            opt.OutputFolder = txtOutputFolder.Text;
            opt.Format = (OutputFormat)((ComboBoxItem)cmbFormat.SelectedItem).Tag;

            string qmTag = ((ComboBoxItem)cmbQualityMode.SelectedItem).Tag as string;
            // Any tag other than "CRF" selects BitrateKbps; for that case ApplyOptionsToUI writes
            // the tag "BR".
            opt.QualityMode = qmTag == "CRF" ? QualityMode.CRF : QualityMode.BitrateKbps;

            string qlTag = ((ComboBoxItem)cmbQualityLevel.SelectedItem).Tag as string;
            // Enum.Parse is case-sensitive here, and it throws unless the tag is exactly a
            // QualityLevel member name, such as "High".
            opt.QualityLevel = (QualityLevel)Enum.Parse(typeof(QualityLevel), qlTag);

            string resModeTag = ((ComboBoxItem)cmbResMode.SelectedItem).Tag as string;
            opt.ResolutionMode = (ResolutionMode)Enum.Parse(typeof(ResolutionMode), resModeTag);

            if (opt.ResolutionMode == ResolutionMode.Preset)
            {
                // The size comes from the selected string, so "1080×1920 (vertical)" gives 1080
                // and 1920. A null selection falls back to ParseWxH's 1920×1080.
                ParseWxH((string)cmbPresetRes.SelectedItem, out int pw, out int ph);
                opt.PresetWidth = pw; opt.PresetHeight = ph;
            }
            else if (opt.ResolutionMode == ResolutionMode.Custom)
            {
                // TryParse sets its out value to 0 on failure, so text that cannot be parsed
                // stores a width or height of 0.
                int.TryParse(txtW.Text, out int cw);
                int.TryParse(txtH.Text, out int ch);
                opt.CustomWidth = cw; opt.CustomHeight = ch;
            }

            opt.FrameRate = (string)cmbFps.SelectedItem;
            // This is the inverse of InitUI filling cmbRotate with enum names, so the parse
            // matches as long as the list is unchanged.
            opt.RotationFlip = (RotationFlip)Enum.Parse(typeof(RotationFlip), (string)cmbRotate.SelectedItem);

            // IsChecked is a bool?, so comparing with true turns an indeterminate (null) box into
            // false.
            opt.ForceYuv420p = chkCompat.IsChecked == true;
            opt.Mute = chkMute.IsChecked == true;

            opt.AudioBitrateKbps = (string)cmbABitrate.SelectedItem;
            opt.SampleRate = (string)cmbASample.SelectedItem;
            opt.Channels = (string)cmbAChannels.SelectedItem;

            opt.VolumeDb = (int)sldVolume.Value;
            opt.EqBassDb = (int)sldBass.Value;
            opt.EqMidDb = (int)sldMid.Value;
            opt.EqTrebleDb = (int)sldTreble.Value;

            // Trimming turns text made only of whitespace into an empty string.
            opt.TrimStart = txtTrimStart.Text.Trim();
            opt.TrimEnd = txtTrimEnd.Text.Trim();
            opt.SubtitlePath = txtSubs.Text.Trim();
            opt.WatermarkPath = txtWatermark.Text.Trim();
            opt.WatermarkPosition = (string)cmbWmPos.SelectedItem;
            // Opacity is stored as a whole percentage, truncated the same way as its label.
            opt.WatermarkOpacity = (int)sldWmOpacity.Value;

            return opt;
        }

        /// <summary>
        /// Works as the reverse of ReadOptionsFromUI, setting each control from a preset's options.
        /// For the resolution panels it sets visibility itself instead of relying on
        /// cmbResMode_SelectionChanged.
        /// </summary>
        private void ApplyOptionsToUI(ConversionOptions o)
        {
            // Format
            SelectComboByTag(cmbFormat, o.Format);
            chkCompat.IsChecked = o.ForceYuv420p;

            // Quality
            SelectComboByTag(cmbQualityMode, o.QualityMode == QualityMode.CRF ? "CRF" : "BR");
            // ToString gives the enum member name, which the string-tag branch of SelectComboByTag
            // compares against each item's Tag.
            SelectComboByTag(cmbQualityLevel, o.QualityLevel.ToString());

            // Resolution
            if (o.ResolutionMode == ResolutionMode.Preset)
            {
                SelectComboByTag(cmbResMode, "Preset");
                cmbPresetRes.Visibility = Visibility.Visible; spCustomRes.Visibility = Visibility.Collapsed;
                // The item is matched without its suffix, so 1080×1920 finds "1080×1920 (vertical)".
                cmbPresetRes.SelectedItem = cmbPresetRes.Items.Cast<string>()
                    .FirstOrDefault(i => i.Split(' ')[0] == $"{o.PresetWidth}×{o.PresetHeight}") ?? cmbPresetRes.SelectedItem;
            }
            else if (o.ResolutionMode == ResolutionMode.Custom)
            {
                SelectComboByTag(cmbResMode, "Custom");
                cmbPresetRes.Visibility = Visibility.Collapsed; spCustomRes.Visibility = Visibility.Visible;
                txtW.Text = o.CustomWidth.ToString(); txtH.Text = o.CustomHeight.ToString();
            }
            else
            {
                SelectComboByTag(cmbResMode, "Original");
                cmbPresetRes.Visibility = Visibility.Collapsed; spCustomRes.Visibility = Visibility.Collapsed;
            }

            // Other video
            cmbFps.SelectedItem = o.FrameRate;
            // String items are matched by equality, so these assignments select the same entries
            // whose text ReadOptionsFromUI stored.
            cmbRotate.SelectedItem = o.RotationFlip.ToString();

            // Audio fine-tune
            chkMute.IsChecked = o.Mute;
            cmbABitrate.SelectedItem = o.AudioBitrateKbps;
            cmbASample.SelectedItem = o.SampleRate;
            cmbAChannels.SelectedItem = o.Channels;

            // Audio EQ
            sldVolume.Value = o.VolumeDb;
            // A Slider coerces values outside its Minimum and Maximum into range, so a preset
            // value out of range is clamped.
            sldBass.Value = o.EqBassDb;
            sldMid.Value = o.EqMidDb;
            sldTreble.Value = o.EqTrebleDb;

            // Subtitles & Watermark
            txtTrimStart.Text = o.TrimStart;
            txtTrimEnd.Text = o.TrimEnd;
            txtSubs.Text = o.SubtitlePath;
            txtWatermark.Text = o.WatermarkPath;
            cmbWmPos.SelectedItem = o.WatermarkPosition;
            sldWmOpacity.Value = o.WatermarkOpacity;
        }

        /// <summary>
        /// Selects the first item that matches tagValue and stops; if nothing matches, the current
        /// selection stays. A ComboBoxItem matches on its Tag, so an OutputFormat value finds the
        /// item tagged with it, and "Preset" finds the item tagged "Preset" whatever its text. A
        /// plain string item matches when it equals tagValue.
        /// </summary>
        private void SelectComboByTag(ComboBox combo, object tagValue)
        {
            foreach (var it in combo.Items)
            {
                if (it is ComboBoxItem ci)
                {
                    if ((ci.Tag != null && ci.Tag.Equals(tagValue)) ||
                        (tagValue is string s && (ci.Tag as string) == s))
                    {
                        combo.SelectedItem = it; break;
                    }
                }
                else if (it is string str && object.Equals(str, tagValue))
                {
                    combo.SelectedItem = it; break;
                }
            }
        }

        private void ParseWxH(string input, out int w, out int h)
        {
            // The defaults stay for blank input and whenever the split does not give exactly two
            // parts. A part that fails to parse is set to 0 by TryParse, so "abcx720" gives 0 and
            // 720.
            w = 1920; h = 1080;
            if (string.IsNullOrWhiteSpace(input)) return;
            // The "×" sign used by the combo items is turned into ASCII x, and ToLowerInvariant
            // folds "X" too, so both separators split the same way. A suffix after a space, as in
            // "1080×1920 (vertical)", is dropped first.
            var parts = input.Split(' ')[0].Replace("×", "x").ToLowerInvariant().Split('x');
            if (parts.Length == 2)
            {
                int.TryParse(parts[0], out w);
                int.TryParse(parts[1], out h);
            }
        }

        // === Events: Browse / Output / FFmpeg locator ===
        private void btnBrowseInput_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog();
            ofd.Filter = "Media files|*.mp4;*.mov;*.avi;*.mkv;*.webm;*.mp3;*.wav;*.m4a;*.flac|All files|*.*";
            if (ofd.ShowDialog() == true)
            {
                txtInput.Text = ofd.FileName;

                // Default output automatic: if Empty, put it in the folder of the source file
                if (string.IsNullOrWhiteSpace(txtOutputFolder.Text))
                {
                    // The folder is filled only when blank, so a folder chosen earlier is kept.
                    // The choice is also saved as LastOutputFolder, which btnChooseOutput_Click
                    // uses as its starting path.
                    var dir = Path.GetDirectoryName(ofd.FileName);
                    txtOutputFolder.Text = dir;
                    Properties.Settings.Default.LastOutputFolder = dir;
                    Properties.Settings.Default.Save();
                }
            }
        }

        private void btnChooseOutput_Click(object sender, RoutedEventArgs e)
        {
            var fbd = new System.Windows.Forms.FolderBrowserDialog();
            // The remembered folder is only used as the start if it still exists.
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastOutputFolder) &&
                Directory.Exists(Properties.Settings.Default.LastOutputFolder))
                fbd.SelectedPath = Properties.Settings.Default.LastOutputFolder;

            var res = fbd.ShowDialog();
            if (res == System.Windows.Forms.DialogResult.OK)
            {
                txtOutputFolder.Text = fbd.SelectedPath;
                Properties.Settings.Default.LastOutputFolder = fbd.SelectedPath;
                Properties.Settings.Default.Save();
            }
        }

        private void btnOpenOut_Click(object sender, RoutedEventArgs e)
        {
            var path = txtOutputFolder.Text;
            // When the folder is blank or missing, the Documents folder (SpecialFolder.Personal)
            // opens instead.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The quotes keep a path with spaces as one argument, and any failure to launch is
            // ignored.
            try { Process.Start("explorer.exe", $"\"{path}\""); } catch { }
        }

        // Pick manuale opzionale (lasciamo comunque i pulsanti)
        private void btnPickFfmpeg_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = "ffmpeg.exe|ffmpeg.exe|All files|*.*" };
            if (ofd.ShowDialog() == true)
            {
                Properties.Settings.Default.FfmpegPath = ofd.FileName;
                Properties.Settings.Default.Save();
                // The choice is saved to settings and applied to the live service at once. The
                // constructor passes only the autodetected paths to the service.
                _svc.FfmpegPath = ofd.FileName;
            }
        }
        private void btnPickFfprobe_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = "ffprobe.exe|ffprobe.exe|All files|*.*" };
            if (ofd.ShowDialog() == true)
            {
                Properties.Settings.Default.FfprobePath = ofd.FileName;
                Properties.Settings.Default.Save();
                _svc.FfprobePath = ofd.FileName;
            }
        }

        // === Quick Profiles ===
        private void btnProfileYouTube_Click(object sender, RoutedEventArgs e)
        {
            cmbFormat.SelectedIndex = 0; // MP4 H.264
            // Besides picking the mode, the profiles set the panels' visibility directly. The
            // items they select must match InitUI's strings exactly, including the × sign.
            SelectComboByTag(cmbResMode, "Preset");
            cmbPresetRes.Visibility = Visibility.Visible; spCustomRes.Visibility = Visibility.Collapsed;
            cmbPresetRes.SelectedItem = "1920×1080";
            cmbFps.SelectedItem = "30";
            // "CRF" and "High" are Tag strings that SelectComboByTag matches on cmbQualityMode and
            // cmbQualityLevel.
            SelectComboByTag(cmbQualityMode, "CRF");
            SelectComboByTag(cmbQualityLevel, "High");
        }
        private void btnProfileTikTok_Click(object sender, RoutedEventArgs e)
        {
            cmbFormat.SelectedIndex = 0;
            SelectComboByTag(cmbResMode, "Preset");
            cmbPresetRes.Visibility = Visibility.Visible; spCustomRes.Visibility = Visibility.Collapsed;
            cmbPresetRes.SelectedItem = "1080×1920 (vertical)";
            cmbFps.SelectedItem = "30";
            SelectComboByTag(cmbQualityMode, "CRF");
            SelectComboByTag(cmbQualityLevel, "Medium");
        }
        private void btnProfileWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            cmbFormat.SelectedIndex = 0;
            SelectComboByTag(cmbResMode, "Preset");
            cmbPresetRes.Visibility = Visibility.Visible; spCustomRes.Visibility = Visibility.Collapsed;
            cmbPresetRes.SelectedItem = "1280×720";
            cmbFps.SelectedItem = "30";
            // This profile picks bitrate mode at a low level, while the other two profiles use
            // CRF.
            SelectComboByTag(cmbQualityMode, "BR");
            SelectComboByTag(cmbQualityLevel, "Low");
        }

        // === Start (single) ===
        private async void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Options are read when the button is clicked. The output path is computed once here
            // and passed to the service as the override.
            var opt = ReadOptionsFromUI();
            if (!ValidateBeforeStart(opt)) return;

            string outPath = FfmpegService.SuggestOutputPath(opt);
            await RunOneAsync(opt, outPath, uiOnly: true);
        }

        /// <summary>
        /// Runs one conversion and drives the shared progress bar, percent label, log and status
        /// line. It returns without touching _cts when the binaries check fails, so the button
        /// state stays as it was.
        /// </summary>
        private async Task RunOneAsync(ConversionOptions opt, string outPath, bool uiOnly)
        {
            string err;
            if (!_svc.CheckBinaries(out err))
            {
                MessageBox.Show(err, "FFmpeg Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // progress UI
            pb.Value = 0; lblPct.Text = "0%";
            // Setting _cts before UpdateButtonsState disables both Start buttons and enables
            // Cancel for the whole run.
            _cts = new CancellationTokenSource();
            UpdateButtonsState();
            UpdateStatus("Converting...");
            // A Progress created on the UI thread posts each report back to that thread, so this
            // lambda can update controls. A negative pct means the report carries only a log line.
            // Lines are appended only while the log is visible, so lines sent while it is hidden
            // are not kept.
            var progress = new Progress<(double pct, string line)>(t =>
            {
                if (t.pct >= 0)
                {
                    pb.Value = t.pct;
                    lblPct.Text = $"{t.pct:0}%";
                }
                if (txtLog.Visibility == Visibility.Visible && !string.IsNullOrEmpty(t.line))
                {
                    txtLog.AppendText(t.line + Environment.NewLine);
                    txtLog.ScrollToEnd();
                }
            });

            // exit starts at -1, so a cancellation or an error caught below is reported as
            // Canceled/Failed, never as success.
            int exit = -1;
            try
            {
                // Creating the folder inside the try means a failure here, such as an invalid
                // path, ends as Canceled/Failed. Otherwise the exception would escape to the async
                // void click handler.
                Directory.CreateDirectory(opt.OutputFolder);
                exit = await _svc.RunAsync(opt, progress, _cts.Token, outputOverride: outPath);
            }
            catch (Exception) { exit = -1; }
            finally { _cts = null; UpdateButtonsState(); }

            // By this point the finally block has cleared _cts and re-enabled the buttons,
            // whatever the outcome. Any nonzero exit code counts as a failure.
            if (exit == 0)
            {
                pb.Value = 100; lblPct.Text = "100%";
                UpdateStatus("Done ✔");

                var res = MessageBox.Show("Completed!\n\nOpen output folder now?",
                                          "Conversion Finished",
                                          MessageBoxButton.YesNo,
                                          MessageBoxImage.Information);
                if (res == MessageBoxResult.Yes)
                    btnOpenOut_Click(null, null);
            }
            else
            {
                UpdateStatus("Canceled/Failed");
            }
        }

        // === Queue ===
        private async void btnStartQueue_Click(object sender, RoutedEventArgs e)
        {
            string err;
            if (!_svc.CheckBinaries(out err))
            {
                MessageBox.Show(err, "FFmpeg Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_queue.Count == 0)
            {
                MessageBox.Show("Queue is empty."); return;
            }

            // From here to the end of the loop, _cts marks the queue as running. Its token goes to
            // each RunAsync call and is also checked at the top of every iteration.
            _cts = new CancellationTokenSource();
            UpdateButtonsState();

            // scorri una copia della coda
            foreach (var item in _queue.ToList())
            {
                // After Cancel, this check stops the loop before the next item. The remaining
                // items keep their previous status and never run.
                if (_cts == null || _cts.IsCancellationRequested) break;

                // ricalcola l'output in base alle opzioni correnti dell item
                // così estensione/nome riflettono il formato scelto (MP4/AVI/MOV/MKV/WEBM…)
                var expectedOut = FfmpegService.SuggestOutputPath(item.Options);

                // se la coda era diventata inconsistente (es. .mp4 fisso), riallineo
                var expectedExt = System.IO.Path.GetExtension(expectedOut);
                var currentExt = System.IO.Path.GetExtension(item.Output);

                // Only the extensions are compared. When they differ, the whole stored path is
                // replaced with the suggested one, so an item stored as clip.mp4 whose options say
                // AVI gets the suggested .avi path. When they match, the stored path is kept.
                if (!string.Equals(expectedExt, currentExt, StringComparison.OrdinalIgnoreCase))
                {
                    item.Output = expectedOut;
                    lvQueue.Items.Refresh(); // mostra subito il nuovo output
                }

                item.Status = "Running";
                item.Progress = 0;
                // Items.Refresh redraws the rows so the new Status and Progress values show.
                lvQueue.Items.Refresh();

                // Each item gets its own Progress, so reports go to that item. The shared bar
                // shows the current item, not the queue as a whole.
                var progress = new Progress<(double pct, string line)>(t =>
                {
                    if (t.pct >= 0)
                    {
                        item.Progress = t.pct;
                        lvQueue.Items.Refresh();

                        // mostra anche la progress bar generale
                        pb.Value = t.pct;
                        lblPct.Text = $"{t.pct:0}%";
                    }
                    if (txtLog.Visibility == Visibility.Visible && !string.IsNullOrEmpty(t.line))
                    {
                        txtLog.AppendText(t.line + Environment.NewLine);
                        txtLog.ScrollToEnd();
                    }
                });

                try
                {
                    // passa anche l'override dell'output
                    int exit = await _svc.RunAsync(
                        item.Options,
                        progress,
                        _cts.Token,
                        outputOverride: item.Output
                    );

                    // Exit 0 marks the item Done at 100%. Any other exit code, or any exception
                    // caught below, marks it Failed.
                    if (exit == 0) { item.Status = "Done"; item.Progress = 100; }
                    else item.Status = "Failed";
                }
                catch { item.Status = "Failed"; }

                lvQueue.Items.Refresh();
            }

            // The status reads "Queue finished." both when all items ran and when the loop broke
            // on Cancel.
            _cts = null;
            UpdateButtonsState();
            UpdateStatus("Queue finished.");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // With no run going, _cts is null and only the status text changes. That is what
            // happens when Cancel is enabled for an idle, non-empty queue.
            _cts?.Cancel();
            UpdateStatus("Cancel requested...");
        }

        // === Queue management ===
        private void btnAddToQueue_Click(object sender, RoutedEventArgs e)
        {
            // opzioni correnti dalla UI
            var opt = ReadOptionsFromUI();
            if (!ValidateBeforeStart(opt)) return;

            // ricalcola l'output ESATTO in base ai parametri correnti (include formato .mp4/.avi/.mov/.mkv/.webm)
            string outPath = FfmpegService.SuggestOutputPath(opt);

            // Input comes from the validated options, and Options is stored through
            // ConversionOptions.Clone, so the item keeps the values read at this moment.
            _queue.Add(new QueueItem
            {
                Input = opt.InputPath,
                Output = outPath,
                Options = ConversionOptions.Clone(opt)
            });

            lvQueue.Items.Refresh();
            UpdateButtonsState();
        }


        private void btnAddFilesToQueue_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Filter = "Media files|*.mp4;*.mov;*.avi;*.mkv;*.webm;*.mp3;*.wav;*.m4a;*.flac|All files|*.*",
                Multiselect = true
            };
            if (ofd.ShowDialog() == true)
            {
                // The output folder is checked here in place of ValidateBeforeStart; the input
                // files are whatever the dialog returned.
                if (string.IsNullOrWhiteSpace(txtOutputFolder.Text))
                {
                    MessageBox.Show("Set Output Folder before adding files in queue.", "Output needed", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var baseOpt = ReadOptionsFromUI();
                baseOpt.OutputFolder = txtOutputFolder.Text;

                foreach (var f in ofd.FileNames)
                {
                    // Each file gets a clone of the base options with only InputPath changed, so
                    // all the files share format, quality and filters. If the output folder cannot
                    // be created, the method returns at once: files added so far stay in the
                    // queue, and the Refresh below is skipped.
                    var opt = ConversionOptions.Clone(baseOpt);
                    opt.InputPath = f;
                    // Ensure folder exists
                    try { Directory.CreateDirectory(opt.OutputFolder); }
                    catch (Exception ex) { MessageBox.Show("Failed to create output folder: " + ex.Message); return; }

                    var output = FfmpegService.SuggestOutputPath(opt);
                    _queue.Add(new QueueItem { Input = f, Output = output, Options = ConversionOptions.Clone(opt) });
                }

                lvQueue.Items.Refresh();
                UpdateButtonsState();
            }
        }

        private void btnRemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because removing items from _queue changes
            // lvQueue.SelectedItems while it would still be enumerated. Removing items during a
            // queue run does not stop them from running, since the run iterates a copy taken at
            // its start.
            var remove = lvQueue.SelectedItems.Cast<QueueItem>().ToList();
            foreach (var r in remove) _queue.Remove(r);
            UpdateButtonsState();
        }

        private void btnClearQueue_Click(object sender, RoutedEventArgs e)
        {
            // As with removal, clearing during a queue run does not stop items already in the
            // run's copy.
            _queue.Clear();
            UpdateButtonsState();
        }

        private void btnPickSubs_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = "Subtitle files|*.srt;*.ass;*.ssa|All files|*.*" };
            if (ofd.ShowDialog() == true) txtSubs.Text = ofd.FileName;
        }

        private void btnPickWatermark_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = "Image|*.png;*.jpg;*.jpeg|All files|*.*" };
            if (ofd.ShowDialog() == true) txtWatermark.Text = ofd.FileName;
        }

        // Res mode toggle
        private void cmbResMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while XAML is still setting the initial selection, before
            // the window is loaded or the named controls exist. These checks skip that case.
            if (!IsLoaded) return;
            if (cmbResMode == null || cmbPresetRes == null || spCustomRes == null) return;

            // The tag comes from a ComboBoxItem's Tag, or from the item itself if it is a string.
            // It defaults to "Original", which hides both panels.
            string tag = (cmbResMode.SelectedItem as ComboBoxItem)?.Tag as string
                         ?? cmbResMode.SelectedItem as string
                         ?? "Original";

            cmbPresetRes.Visibility = string.Equals(tag, "Preset", StringComparison.OrdinalIgnoreCase)
                                      ? Visibility.Visible : Visibility.Collapsed;

            spCustomRes.Visibility = string.Equals(tag, "Custom", StringComparison.OrdinalIgnoreCase)
                                      ? Visibility.Visible : Visibility.Collapsed;
        }

        // Presets save/apply
        private void btnSavePreset_Click(object sender, RoutedEventArgs e)
        {
            var o = ReadOptionsFromUI();
            // The options are read before the prompt appears. InputBox returns an empty string on
            // Cancel, and the blank check treats that as no save.
            string name = Interaction.InputBox("Preset name:", "Save Preset", "MyPreset");
            if (!string.IsNullOrWhiteSpace(name)) SavePreset(name.Trim(), o);
        }

        private void btnApplyPreset_Click(object sender, RoutedEventArgs e)
        {
            // Only the name is kept in the combo. The options are read from the file again and
            // matched by exact, case-sensitive name.
            string name = cmbPresets.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) return;

            try
            {
                var xs = new XmlSerializer(typeof(PresetStore));
                using (var fs = File.OpenRead(_presetsPath))
                {
                    var store = (PresetStore)xs.Deserialize(fs);
                    var p = store.Items.FirstOrDefault(i => i.Name == name);
                    // A name not found in the file does nothing. A missing or unreadable file
                    // shows the error message instead.
                    if (p != null) ApplyOptionsToUI(p.Options);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load preset: " + ex.Message);
            }
        }

        // === Validation & logging ===
        private bool ValidateBeforeStart(ConversionOptions opt)
        {
            // Only two things are checked: that the input file exists and that the output folder
            // is not blank. The folder itself is created later, in RunOneAsync.
            if (string.IsNullOrWhiteSpace(opt.InputPath) || !File.Exists(opt.InputPath))
            {
                MessageBox.Show("Select a valid input file."); return false;
            }
            if (string.IsNullOrWhiteSpace(opt.OutputFolder))
            {
                MessageBox.Show("Choose an output folder."); return false;
            }
            return true;
        }

        private void btnToggleLog_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the log also stops new lines from being added, because both progress handlers
            // check this visibility before appending.
            if (txtLog.Visibility == Visibility.Visible)
            {
                txtLog.Visibility = Visibility.Collapsed;
                lblLogHeader.Visibility = Visibility.Collapsed;
                btnToggleLog.Content = "Log";
            }
            else
            {
                txtLog.Visibility = Visibility.Visible;
                lblLogHeader.Visibility = Visibility.Visible;
                btnToggleLog.Content = "Hide Log";
            }
        }

        // === Status ===
        private void UpdateStatus(string msg)
        {
            // The single place that writes lblStatus, used for the Ready, Converting, Done,
            // Canceled/Failed, Cancel requested and Queue finished messages.
            lblStatus.Text = msg;
        }
    }
}
