/*
 * Captures every display into one joint picture covering the desktop's bounding box and encodes it
 * as H.264. StarteAsync works out the box and a scale, then starts one capture stream per display,
 * and each delivered frame is copied into its place in a shared pixel buffer. A timer ticking 30
 * times a second hands that buffer to the packer whenever something changed, and swaps in a black
 * picture while the generation from vorKodieren is odd. All buffer access and packing happen under
 * one lock.
 */
using System.Diagnostics;
using CoreFoundation;
using CoreMedia;
using CoreVideo;
using Foundation;
using ScreenCaptureKit;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Nimmt alle Bildschirme als ein Bild des Desktopbereichs auf, höchstens 1920 breit, und gibt es als
/// H.264-Pakete aus.
/// </summary>
internal sealed class MacVerbundaufnahme : IDesktopAufnahme
{
    private readonly H264Packer _packer;
    private readonly Func<long> _vorKodieren;
    private readonly List<SCStream> _stroeme = [];
    private readonly CVPixelBuffer _bild;
    private CVPixelBuffer? _schwarz;
    private readonly Timer _takt;
    private readonly Stopwatch _uhr = Stopwatch.StartNew();
    private readonly object _sperre = new();
    private readonly double _mass;
    /// <summary>
    /// -1 makes the first tick ask for a keyframe, unless the first generation reported is -1 as
    /// well.
    /// </summary>
    private long _schutzGeneration = -1;
    private bool _neu, _gestoppt;
    private int _bilder;

    public int Breite { get; }
    public int Hoehe { get; }
    /// <summary>
    /// The count is incremented on timer threads, so it is read with Volatile.
    /// </summary>
    public int Bilder => Volatile.Read(ref _bilder);
    /// <summary>No single screen is chosen.</summary>
    public uint DisplayId => 0;
    public DesktopBildbereich Bereich => Desktopbereich;
    public DesktopBildbereich Desktopbereich { get; }
    public bool IstVerbund => true;

    /// <summary>Die Lage eines Bildschirms im gemeinsamen Desktop, in Punkten.</summary>
    internal static DesktopBildbereich Lage(SCDisplay bildschirm)
        => new(bildschirm.Frame.X, bildschirm.Frame.Y, bildschirm.Frame.Width, bildschirm.Frame.Height);

    private MacVerbundaufnahme(DesktopBildbereich bereich, Action<byte[], bool, long> ausgabe, Func<long> vorKodieren, Action<string> melde)
    {
        Desktopbereich = bereich;
        // As for one screen: at most 1920 wide, aspect kept, both sides even.
        _mass = Math.Min(1.0, 1920.0 / bereich.Breite);
        // Example: displays 1440 and 1920 points wide, side by side, give a box 3360 wide, so
        // _mass is 1920/3360 ≈ 0.571 and Breite is 1920. A height of 1080 gives 617.1, which is
        // truncated to 617 and cleared of its lowest bit to 616. A box under 1920 wide keeps _mass
        // at 1, so nothing is scaled up.
        Breite = (int)(bereich.Breite * _mass) & ~1;
        Hoehe = (int)(bereich.Hoehe * _mass) & ~1;
        _vorKodieren = vorKodieren;
        _bild = new CVPixelBuffer(Breite, Hoehe, CVPixelFormatType.CV32BGRA);
        _packer = new H264Packer(Breite, Hoehe, (_, _) => { }, 6000000, 30, ausgabe);
        melde($"Verbund {bereich.Breite}×{bereich.Hoehe} Punkte, Aufnahme {Breite}×{Hoehe}");
        // The timer starts at construction, before any stream delivers. Until a frame arrives,
        // _neu stays false and Takt packs nothing unless a keyframe is asked for.
        _takt = new Timer(_ => Takt(false), null, TimeSpan.FromSeconds(1 / 30d), TimeSpan.FromSeconds(1 / 30d));
    }

    internal static async Task<MacVerbundaufnahme> StarteAsync(Action<byte[], bool, long> ausgabe, Func<long> vorKodieren, Action<string> melde)
    {
        var schirme = await Aufnahme.BildschirmeAsync();
        if (schirme.Length == 0) throw new InvalidOperationException("Kein Bildschirm gefunden");
        var lagen = schirme.Select(Lage).ToArray();
        // The box runs from the smallest X and Y to the largest right and bottom edge. A display
        // left of the main one has a negative X, e.g. -1440, which becomes the box origin.
        var x = lagen.Min(l => l.X);
        var y = lagen.Min(l => l.Y);
        var verbund = new MacVerbundaufnahme(new DesktopBildbereich(x, y,
            lagen.Max(l => l.X + l.Breite) - x, lagen.Max(l => l.Y + l.Hoehe) - y), ausgabe, vorKodieren, melde);
        try
        {
            for (var i = 0; i < schirme.Length; i++)
            {
                // Each screen is taken at the size it has in the joint picture.
                var konfig = new SCStreamConfiguration
                {
                    Width = (nuint)Math.Max(2, (int)(lagen[i].Breite * verbund._mass)),
                    Height = (nuint)Math.Max(2, (int)(lagen[i].Hoehe * verbund._mass)),
                    MinimumFrameInterval = new CMTime(1, 30),
                    PixelFormat = CVPixelFormatType.CV32BGRA,
                    ShowsCursor = true,
                    QueueDepth = 4,
                };
                var strom = new SCStream(new SCContentFilter(schirme[i], Array.Empty<SCWindow>(), SCContentFilterOption.Exclude), konfig, null!);
                // The offset is the display's distance from the box origin, scaled. With x = -1440
                // and _mass ≈ 0.571, a display at X 0 lands at 1440 × 0.571 ≈ 822 pixels.
                var ausschnitt = new Ausschnitt(verbund, (int)((lagen[i].X - x) * verbund._mass), (int)((lagen[i].Y - y) * verbund._mass));
                if (!strom.AddStreamOutput(ausschnitt, SCStreamOutputType.Screen, DispatchQueue.DefaultGlobalQueue, out var fehler))
                    throw new InvalidOperationException($"Ausgabe nicht anhängbar: {fehler?.LocalizedDescription}");
                verbund._stroeme.Add(strom);
                var fertig = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Displays are started one after another. A start error fails the awaited task,
                // and the catch below stops what was already added before rethrowing.
                strom.StartCapture(f => _ = f is null ? fertig.TrySetResult() : fertig.TrySetException(new InvalidOperationException(f.LocalizedDescription)));
                await fertig.Task;
            }
        }
        catch
        {
            await verbund.StoppeAsync();
            throw;
        }
        melde($"Verbundaufnahme läuft: {schirme.Length} Bildschirme");
        return verbund;
    }

    public void FordereSchluesselbild()
    {
        _packer.FordereSchluesselbild();
        // Packs at once even without a new frame, so the keyframe does not wait for the next
        // change on screen.
        Takt(true);
    }

    /// <summary>
    /// Packs the joint picture when a screen has delivered since the last tick, or when a keyframe is
    /// asked for. An odd generation packs a black picture instead, as for one screen, and the joint
    /// picture keeps what the screens left in it.
    /// </summary>
    private unsafe void Takt(bool immer)
    {
        lock (_sperre)
        {
            // A forced tick packs the last joint picture again. _neu is cleared first, so the next
            // timer tick waits for a fresh frame.
            if (_gestoppt || !(_neu || immer)) return;
            _neu = false;
            var generation = _vorKodieren();
            // Any change of generation, to odd or to even, forces a keyframe, so the switch
            // between black and screen shows at once.
            if (_schutzGeneration != generation)
            {
                _schutzGeneration = generation;
                _packer.FordereSchluesselbild();
            }
            var bild = _bild;
            if ((generation & 1) != 0)
            {
                if (_schwarz is null)
                {
                    _schwarz = new CVPixelBuffer(Breite, Hoehe, CVPixelFormatType.CV32BGRA);
                    _schwarz.Lock(CVPixelBufferLock.None);
                    try { DesktopBildschutz.SchwaerzeBgra(new Span<byte>((void*)_schwarz.BaseAddress, (int)(_schwarz.BytesPerRow * Hoehe))); }
                    finally { _schwarz.Unlock(CVPixelBufferLock.None); }
                }
                bild = _schwarz;
            }
            Interlocked.Increment(ref _bilder);
            // The timestamp is the time since construction, given as stopwatch ticks over the
            // stopwatch frequency.
            _packer.Packe(bild, new CMTime(_uhr.ElapsedTicks, (int)Stopwatch.Frequency), generation);
        }
    }

    /// <summary>Copies one screen's frame into its place in the joint picture, row by row.</summary>
    private unsafe void Uebernimm(CVPixelBuffer bild, int links, int oben)
    {
        lock (_sperre)
        {
            if (_gestoppt) return;
            // The copy width is in bytes, 4 per BGRA pixel. It is clipped at the right edge of the
            // joint picture, and the rows below are clipped the same way at the bottom.
            var breite = Math.Min((int)bild.Width, Breite - links) * 4;
            // A pixel buffer has its base address only while it is locked.
            bild.Lock(CVPixelBufferLock.None);
            _bild.Lock(CVPixelBufferLock.None);
            try
            {
                // Rows are copied one by one, each offset by its own buffer's BytesPerRow, because
                // a row can be padded beyond width × 4 bytes.
                for (var zeile = 0; zeile < Math.Min((int)bild.Height, Hoehe - oben); zeile++)
                    Buffer.MemoryCopy((byte*)bild.BaseAddress + zeile * bild.BytesPerRow,
                        (byte*)_bild.BaseAddress + (oben + zeile) * _bild.BytesPerRow + links * 4, breite, breite);
            }
            finally
            {
                _bild.Unlock(CVPixelBufferLock.None);
                bild.Unlock(CVPixelBufferLock.None);
            }
            _neu = true;
        }
    }

    public async Task StoppeAsync()
    {
        // This is set before the timer and the streams are stopped, so ticks and frames arriving
        // meanwhile return without touching the buffers disposed below.
        lock (_sperre) _gestoppt = true;
        await _takt.DisposeAsync();
        foreach (var strom in _stroeme)
        {
            var fertig = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The stop callback's error is ignored, so the task completes either way.
            strom.StopCapture(_ => fertig.TrySetResult());
            await fertig.Task;
        }
        // Taken under the lock, so a Takt or Uebernimm still running finishes before the packer
        // and buffers are disposed.
        lock (_sperre)
        {
            _packer.Abschliessen();
            _packer.Dispose();
            _bild.Dispose();
            _schwarz?.Dispose();
        }
    }

    private sealed class Ausschnitt(MacVerbundaufnahme verbund, int links, int oben) : NSObject, ISCStreamOutput
    {
        [Export("stream:didOutputSampleBuffer:ofType:")]
        public void DidOutputSampleBuffer(SCStream stream, CMSampleBuffer sampleBuffer, SCStreamOutputType type)
        {
            try
            {
                // Runs on the global dispatch queue. Only screen samples that carry a pixel buffer
                // are copied, and the image buffer and the sample are both disposed afterwards.
                if (type == SCStreamOutputType.Screen && sampleBuffer.GetImageBuffer() is CVPixelBuffer bild)
                    using (bild) verbund.Uebernimm(bild, links, oben);
            }
            finally { sampleBuffer.Dispose(); }
        }
    }
}
