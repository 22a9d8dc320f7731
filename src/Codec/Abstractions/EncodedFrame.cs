namespace ElvaVik.Codec.Abstractions;

/// <summary>Ein kodiertes Bild: die Pakete einer Zugriffseinheit und ob sie ein Schlüsselbild ist.</summary>
public sealed record EncodedFrame(byte[] Data, bool IsKeyframe)
{
    /// <summary>
    /// The protection generation the frame was encoded under; set by DesktopBildschutz when it lets
    /// the frame pass.
    /// </summary>
    public long SchutzGeneration { get; init; }
}
