namespace ConversioneVideo.Models
{
    /// <summary>
    /// Everything the window sets for one conversion. Public properties with a parameterless
    /// constructor, so XmlSerializer can store it in presets.xml. Defaults match the window at start.
    /// </summary>
    public class ConversionOptions
    {
        public string InputPath { get; set; } = "";
        public string OutputFolder { get; set; } = "";
        public OutputFormat Format { get; set; } = OutputFormat.MP4_H264;

        // Video
        public QualityMode QualityMode { get; set; } = QualityMode.CRF;
        public QualityLevel QualityLevel { get; set; } = QualityLevel.Medium;
        public ResolutionMode ResolutionMode { get; set; } = ResolutionMode.Original;
        public int PresetWidth { get; set; }
        public int PresetHeight { get; set; }
        public int CustomWidth { get; set; }
        public int CustomHeight { get; set; }
        public string FrameRate { get; set; } = "Original";
        public RotationFlip RotationFlip { get; set; } = RotationFlip.None;
        public bool ForceYuv420p { get; set; } = true;
        public string SubtitlePath { get; set; } = "";

        // Audio: bitrate, sample rate and channels keep the combo text, "Original" included
        public bool Mute { get; set; }
        public string AudioBitrateKbps { get; set; } = "Original";
        public string SampleRate { get; set; } = "Original";
        public string Channels { get; set; } = "Original";
        public int VolumeDb { get; set; }
        public int EqBassDb { get; set; }
        public int EqMidDb { get; set; }
        public int EqTrebleDb { get; set; }

        // Watermark & trim (hh:mm:ss)
        public string WatermarkPath { get; set; } = "";
        public string WatermarkPosition { get; set; } = "Top-Right";
        public int WatermarkOpacity { get; set; } = 70;
        public string TrimStart { get; set; } = "";
        public string TrimEnd { get; set; } = "";

        /// <summary>
        /// Independent copy: every property is a value or an immutable string, so a shallow copy
        /// shares nothing that can change.
        /// </summary>
        public static ConversionOptions Clone(ConversionOptions o)
        {
            return (ConversionOptions)o.MemberwiseClone();
        }
    }
}
