/*
 * Stores three user-scoped strings, the last output folder and the paths to ffmpeg and ffprobe,
 * through ApplicationSettingsBase. Each property reads and writes the base indexer under its own
 * name, and each defaults to the empty string.
 */
using System.Configuration;

namespace ConversioneVideo.Properties
{
    /// <summary>
    /// User-scoped settings, kept by Save() in the user's user.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so it can be used from several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastOutputFolder
        {
            get { return (string)this["LastOutputFolder"]; }
            set { this["LastOutputFolder"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string FfmpegPath
        {
            get { return (string)this["FfmpegPath"]; }
            set { this["FfmpegPath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string FfprobePath
        {
            get { return (string)this["FfprobePath"]; }
            set { this["FfprobePath"] = value; }
        }
    }
}
