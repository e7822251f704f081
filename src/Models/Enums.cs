namespace ConversioneVideo.Models
{
    public enum OutputFormat { MP4_H264, MP4_H265, WEBM_VP9, MKV_H264, AVI_MPEG4, MOV_H264, MP3, WAV }

    public enum QualityMode { CRF, BitrateKbps }

    public enum QualityLevel { Low, Medium, High }

    public enum ResolutionMode { Original, Preset, Custom }

    // Il primo valore è quello selezionato di default nella combo: nessuna modifica.
    public enum RotationFlip { None, Rotate90CW, Rotate90CCW, Rotate180, FlipHorizontal, FlipVertical }
}
