using System.Collections.Generic;

namespace ConversioneVideo.Models
{
    public class Preset
    {
        public string Name { get; set; }
        public ConversionOptions Options { get; set; }
    }

    /// <summary>
    /// Root of presets.xml, written and read with XmlSerializer.
    /// </summary>
    public class PresetStore
    {
        public List<Preset> Items { get; set; } = new List<Preset>();
    }
}
