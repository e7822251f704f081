namespace ConversioneVideo.Models
{
    /// <summary>
    /// One row of the queue. The window refreshes the list by hand after each change.
    /// </summary>
    public class QueueItem
    {
        public string Input { get; set; }
        public string Output { get; set; }
        public string Status { get; set; } = "Queued";
        public double Progress { get; set; }
        public ConversionOptions Options { get; set; }
    }
}
