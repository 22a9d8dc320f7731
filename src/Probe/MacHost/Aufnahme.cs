/*
 * Captures one display through ScreenCaptureKit and feeds each frame to an H.264 packer whose
 * packets go to the caller's output callback. The static start methods pick and scale a display,
 * build the instance and await the stream start. After that, ScreenCaptureKit calls
 * DidOutputSampleBuffer on a global dispatch queue. Each frame gets a strictly increasing time and
 * passes through PackeGeschuetzt, which either packs it or packs a black frame, depending on the
 * protection generation. The last frame, its time and the stopped flag are shared with
 * FordereSchluesselbild and StoppeAsync under _sperre, and PackeGeschuetzt is only called while
 * that lock is held.
 */
using System.Diagnostics;
using AppKit;
using CoreFoundation;
using CoreGraphics;
using CoreMedia;
using CoreVideo;
using Foundation;
using ElvaVik.Codec.Abstractions;
using ObjCRuntime;
using ScreenCaptureKit;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Erfasst einen Bildschirm über ScreenCaptureKit und gibt ihn als H.264-Pakete aus.
/// </summary>
public sealed class Aufnahme : NSObject, ISCStreamOutput, IDesktopAufnahme
{
    private readonly H264Packer _packer;
    private readonly Action<string> _melde;
    private readonly SCStream _strom;
    /// <summary>
    /// Counts every screen buffer received, including ones dropped after stopping; it is written
    /// with Interlocked and read with Volatile because callbacks run on dispatch threads.
    /// </summary>
    private int _bilder;

    public int Breite { get; }
    public int Hoehe { get; }
    public int Bilder => Volatile.Read(ref _bilder);

    // Zuletzt gepacktes Bild und seine Zeit: Zeiten bleiben streng aufsteigend, und ein
    // angefordertes Schlüsselbild packt das letzte Bild mit neuer Zeit erneut.
    private readonly object _sperre = new();
    private CVPixelBuffer? _letztes;
    private CMTime _letzteZeit;
    private bool _gestoppt;

    private readonly Func<long> _vorKodieren;
    /// <summary>
    /// Starts at -1, so the first packed frame requests a keyframe unless the first generation is
    /// also -1.
    /// </summary>
    private long _schutzGeneration = -1;
    /// <summary>
    /// Black replacement frame, built once on first use and reused while the generation is odd.
    /// </summary>
    private CVPixelBuffer? _schwarz;
    DesktopBildbereich IDesktopAufnahme.Bereich => _bereich;
    DesktopBildbereich IDesktopAufnahme.Desktopbereich => _desktopbereich;
    private DesktopBildbereich _bereich;
    private DesktopBildbereich _desktopbereich;

    /// <summary>Displaynummer des SCDisplay (CGDirectDisplayID).</summary>
    public uint DisplayId { get; private init; }

    private Aufnahme(SCDisplay bildschirm, int breite, int hoehe,
                     Action<byte[], bool, long> ausgabe, Func<long> vorKodieren, Action<string> melde)
    {
        Breite = breite;
        Hoehe = hoehe;
        // The capture area and the desktop area both start as the same area obtained for this
        // display.
        _bereich = _desktopbereich = MacVerbundaufnahme.Lage(bildschirm);
        _melde = melde;
        melde(Bildstreckenwerte.Diagnose(
            "MacHost: BitrateBps=6000000 bit/s, Bildrate=30 Bilder/s, VollbildSekunden=30 s",
            GetType().Assembly.GetName().Version,
            "capture=ScreenCaptureKit; fps=30; bitrateBps=6000000; keyframeSekunden=30"));
        _vorKodieren = vorKodieren;

        // The 6000000 and 30 passed here match the bitrate and frame rate reported in the
        // diagnostic line above.
        _packer = new H264Packer(breite, hoehe, (_, _) => { }, 6000000, 30, ausgabe);

        var filter = new SCContentFilter(bildschirm, Array.Empty<SCWindow>(), SCContentFilterOption.Exclude);
        var konfig = new SCStreamConfiguration
        {
            Width = (nuint)breite,
            Height = (nuint)hoehe,
            MinimumFrameInterval = new CMTime(1, 30),
            PixelFormat = CVPixelFormatType.CV32BGRA,
            ShowsCursor = true,
            QueueDepth = 4,
        };
        _strom = new SCStream(filter, konfig, null!);
        // Callbacks arrive on a concurrent global queue, which is why frame handling takes
        // _sperre.
        if (!_strom.AddStreamOutput(this, SCStreamOutputType.Screen, DispatchQueue.DefaultGlobalQueue, out var fehler))
        {
            throw new InvalidOperationException($"Ausgabe nicht anhängbar: {fehler?.LocalizedDescription}");
        }
    }

    /// <summary>Hauptbildschirm (Index 0).</summary>
    public static Task<Aufnahme> StarteAsync(Action<byte[], bool> ausgabe, Action<string> melde)
        => StarteAsync(0, ausgabe, melde);

    /// <summary>Alle Bildschirme, Hauptbildschirm zuerst (Index 0), danach nach Displaynummer.</summary>
    public static async Task<SCDisplay[]> BildschirmeAsync()
    {
        var inhalt = await SCShareableContent.GetShareableContentAsync(false, true);
        var haupt = (long)CGDisplay.MainDisplayID;
        // Ordering by a bool descending puts true first, so the main display leads and the rest
        // follow by display ID.
        return inhalt.Displays.OrderByDescending(d => (long)d.DisplayId == haupt)
                              .ThenBy(d => d.DisplayId).ToArray();
    }

    /// <summary>Bildschirm nach Index; ein Index außerhalb der Liste wird auf sie begrenzt.</summary>
    public static Task<Aufnahme> StarteAsync(int nummer, Action<byte[], bool> ausgabe, Action<string> melde)
        => StarteGeschuetztAsync(nummer, (p, k, _) => ausgabe(p, k), () => 0, melde);

    /// <summary>Nummer 99 startet die Verbundaufnahme, jede andere Nummer einen einzelnen Bildschirm.</summary>
    internal static async Task<IDesktopAufnahme> StarteDesktopAsync(int nummer, Action<byte[], bool, long> ausgabe, Func<long> vorKodieren, Action<string> melde)
        => nummer == 99
            ? await MacVerbundaufnahme.StarteAsync(ausgabe, vorKodieren, melde)
            : await StarteGeschuetztAsync(nummer, ausgabe, vorKodieren, melde);

    /// <summary>Startet die Aufnahme eines Bildschirms; vorKodieren liefert vor jedem Bild die Schutzgeneration.</summary>
    public static async Task<Aufnahme> StarteGeschuetztAsync(int nummer, Action<byte[], bool, long> ausgabe, Func<long> vorKodieren, Action<string> melde)
    {
        var schirme = await BildschirmeAsync();
        if (schirme.Length == 0)
        {
            throw new InvalidOperationException("Kein Bildschirm gefunden");
        }

        // Out-of-range numbers are clamped; for example, 5 with two displays selects index 1, and
        // -1 selects index 0.
        var bildschirm = schirme[Math.Clamp(nummer, 0, schirme.Length - 1)];
        // Aufnahme auf höchstens 1920 Breite begrenzt, Seitenverhältnis erhalten, gerade Maße.
        var maß = Math.Min(1.0, 1920.0 / bildschirm.Width);
        var breite = (int)(bildschirm.Width * maß) & ~1;
        var hoehe = (int)(bildschirm.Height * maß) & ~1;
        melde($"Bildschirm {bildschirm.DisplayId}: {bildschirm.Width}×{bildschirm.Height} Punkte, Aufnahme {breite}×{hoehe}");

        var aufnahme = new Aufnahme(bildschirm, breite, hoehe, ausgabe, vorKodieren, melde) { DisplayId = bildschirm.DisplayId };
        // The instance is only returned after StartCapture has reported success; an error surfaces
        // as an exception from Warte.
        await Warte(h => aufnahme._strom.StartCapture(h));
        melde("Aufnahme läuft");
        return aufnahme;
    }

    /// <summary>
    /// Besides flagging the packer, this packs the last frame again right away, so a keyframe comes
    /// out without waiting for the next delivered frame.
    /// </summary>
    public void FordereSchluesselbild()
    {
        _packer.FordereSchluesselbild();
        lock (_sperre)
        {
            if (_gestoppt || _letztes is null)
            {
                return;
            }
            // Adds 1 ms (1/1000 s) so the repeated frame keeps times strictly increasing.
            _letzteZeit = CMTime.Add(_letzteZeit, new CMTime(1, 1000));
            PackeGeschuetzt(_letztes, _letzteZeit);
        }
    }

    public async Task StoppeAsync()
    {
        lock (_sperre)
        {
            // Setting the flag before StopCapture makes callbacks that still arrive release their
            // buffers instead of packing them.
            _gestoppt = true;
        }
        await Warte(h => _strom.StopCapture(h));
        // The packer is finished only after the stream has stopped delivering frames, and it is
        // disposed after the last buffer is released.
        _packer.Abschliessen();
        lock (_sperre)
        {
            _gestoppt = true;
            _letztes?.Dispose();
            _letztes = null;
        }
        _packer.Dispose();
        _schwarz?.Dispose();
        _schwarz = null;
    }

    private static Task Warte(Action<Action<NSError>> aufruf)
    {
        // Asynchronous continuations keep awaiting code off the completion handler's thread, and
        // TrySet ignores any second callback.
        var fertig = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        aufruf(fehler => _ = fehler is null
            ? fertig.TrySetResult()
            : fertig.TrySetException(new InvalidOperationException(fehler.LocalizedDescription)));
        return fertig.Task;
    }

    /// <summary>Nimmt den Hauptbildschirm für die angegebene Zeit auf und schreibt alle Pakete
    /// in eine Datei; meldet danach Bilder, Pakete, Schlüsselbilder und Größe.</summary>
    public static async Task LaufeAsync(int sekunden, string ziel, Action<string> melde)
    {
        using var datei = File.Create(ziel);
        var uhr = Stopwatch.StartNew();
        long bytes = 0, schluesselbilder = 0, pakete = 0;
        var aufnahme = await StarteAsync((paket, schluessel) =>
        {
            // Packets can arrive from several dispatch threads, so writing and counting share one
            // lock on the file stream.
            lock (datei)
            {
                datei.Write(paket);
                bytes += paket.Length;
                pakete++;
                if (schluessel)
                {
                    schluesselbilder++;
                }
            }
        }, melde);

        await Task.Delay(TimeSpan.FromSeconds(sekunden));
        await aufnahme.StoppeAsync();
        melde($"Fertig: {aufnahme.Bilder} Bilder aufgenommen, {pakete} Pakete, {schluesselbilder} Schlüsselbilder, {bytes / 1024} KB in {uhr.Elapsed.TotalSeconds:0.0} s → {ziel}");
    }

    [Export("stream:didOutputSampleBuffer:ofType:")]
    public void DidOutputSampleBuffer(SCStream stream, CMSampleBuffer sampleBuffer, SCStreamOutputType type)
    {
        try
        {
            // Non-screen outputs and buffers without a pixel image are skipped, but the finally
            // block still disposes the sample buffer.
            if (type != SCStreamOutputType.Screen || sampleBuffer.GetImageBuffer() is not CVPixelBuffer bild)
            {
                return;
            }
            Interlocked.Increment(ref _bilder);

            lock (_sperre)
            {
                if (_gestoppt)
                {
                    bild.Dispose();
                    return;
                }
                var zeit = sampleBuffer.PresentationTimeStamp;
                // A time not after the last one is pushed 1 ms past it; for example, last 1.000 s
                // and incoming 0.990 s becomes 1.001 s.
                if (_letztes is not null && CMTime.Compare(zeit, _letzteZeit) <= 0)
                {
                    zeit = CMTime.Add(_letzteZeit, new CMTime(1, 1000));
                }

                PackeGeschuetzt(bild, zeit);
                // The previous frame is released and the new one kept for FordereSchluesselbild to
                // repack.
                _letztes?.Dispose();
                _letztes = bild;
                _letzteZeit = zeit;
            }
        }
        catch (Exception ex)
        {
            // Errors are reported and not rethrown, so a failed frame does not propagate into the
            // native callback.
            _melde("Bildfehler: " + ex.Message);
        }
        finally
        {
            sampleBuffer.Dispose();
        }
    }

    private void PackeGeschuetzt(CVPixelBuffer bild, CMTime zeit)
    {
        var generation = _vorKodieren();
        // Any change of generation forces a keyframe, so the switch between real and black content
        // starts cleanly.
        if (_schutzGeneration != generation)
        {
            _schutzGeneration = generation;
            _packer.FordereSchluesselbild();
        }

        // An odd generation means the screen is replaced by black; an even one packs the real
        // frame.
        if ((generation & 1) != 0)
        {
            if (_schwarz is null)
            {
                _schwarz = new CVPixelBuffer(Breite, Hoehe, CVPixelFormatType.CV32BGRA);
                // The buffer must be locked before BaseAddress is written.
                _schwarz.Lock(CVPixelBufferLock.None);
                try
                {
                    // The row length is BytesPerRow rather than width × 4, so any row padding is
                    // filled too, and each row starts at y × BytesPerRow.
                    var zeile = new byte[(int)_schwarz.BytesPerRow];
                    DesktopBildschutz.SchwaerzeBgra(zeile);
                    for (var y = 0; y < Hoehe; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(zeile, 0, _schwarz.BaseAddress + y * zeile.Length, zeile.Length);
                    }
                }
                finally { _schwarz.Unlock(CVPixelBufferLock.None); }
            }
            bild = _schwarz;
        }
        _packer.Packe(bild, zeit, generation);
    }
}
