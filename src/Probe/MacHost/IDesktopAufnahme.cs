using AppKit;
using CoreGraphics;
using CoreMedia;
using CoreVideo;
using ScreenCaptureKit;
using SkiaSharp;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Die gemeinsame Aufnahmeoberfläche der Desktop-Bildquellen: Einzelmonitor und Monitorverbund.
/// </summary>
internal interface IDesktopAufnahme
{
    int Breite { get; }

    int Hoehe { get; }

    /// <summary>
    /// Anzahl der tatsächlich gelieferten Bilder.
    /// </summary>
    int Bilder { get; }

    /// <summary>
    /// Die Monitorkennung für die Einzelmonitor-Auswahl.
    /// </summary>
    uint DisplayId { get; }

    /// <summary>
    /// Der Bildbereich des letzten gelieferten Schlüsselbilds.
    /// </summary>
    DesktopBildbereich Bereich { get; }

    /// <summary>
    /// Die Aufnahmegeometrie der Bildquelle.
    /// </summary>
    DesktopBildbereich Desktopbereich { get; }

    /// <summary>
    /// Fordert das nächste Schlüsselbild an.
    /// </summary>
    void FordereSchluesselbild();

    Task StoppeAsync();

    /// <summary>
    /// Die Aufnahmegeometrie gilt ohne eigene Prüfung als gültig.
    /// </summary>
    bool GeometrieGueltig => true;

    /// <summary>
    /// `false` bedeutet, dass eine einzelne Bildquelle geführt wird; `true`, dass ein Monitorverbund mit gemeinsamem Desktopbereich besteht.
    /// </summary>
    bool IstVerbund => false;

    /// <summary>
    /// Completes synchronously with GeometrieGueltig, so a source that overrides neither member
    /// always reports valid geometry without doing any real check.
    /// </summary>
    Task<bool> PruefeGeometrieAsync() => Task.FromResult(GeometrieGueltig);
}
