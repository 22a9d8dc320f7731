namespace ElvaVik.Probe.MacHost;

/// <summary>Was der Sitzungsschild zeigt: die Sitzung, ihre Helfer und ob ein Neustart angekündigt ist.</summary>
internal sealed record Schildstand(string Kennung, Schildhelfer[] Helfer, bool Neustart);

/// <summary>Ein Helfer der Sitzung mit seinem Rückruf.</summary>
internal sealed record Schildhelfer(string Name, string? Rueckruf);

/// <summary>Lage und Größe des Schilds in Bildschirmpunkten.</summary>
internal readonly record struct Schildrechteck(double X, double Y, double Breite, double Hoehe);

/// <summary>Die Farben des Schilds, als "#RRGGBB".</summary>
internal static class Schildgestaltung
{
    internal sealed record Palette(string Flaeche, string Kopf, string Schrift, string Akzent, string Gruen, string Gefahr);

    private static readonly Palette Hell = new("#FBFDFF", "#0B1220", "#0B1736", "#077E78", "#00765B", "#B3384E");
    private static readonly Palette Dunkel = new("#111A2E", "#050A14", "#F8FAFC", "#5EC8C0", "#34B38A", "#E0566F");

    internal static Palette Farben(bool dunkel) => dunkel ? Dunkel : Hell;
}

/// <summary>Hält den Schild innerhalb eines Bereichs.</summary>
internal static class DesktopSchildlage
{
    /// <summary>
    /// A rectangle larger than the area is cut to its size; then it is moved just far enough to lie
    /// wholly inside.
    /// </summary>
    internal static Schildrechteck Begrenze(Schildrechteck wunsch, Schildrechteck bereich)
    {
        var breite = Math.Min(wunsch.Breite, bereich.Breite);
        var hoehe = Math.Min(wunsch.Hoehe, bereich.Hoehe);
        return new Schildrechteck(
            Math.Clamp(wunsch.X, bereich.X, bereich.X + bereich.Breite - breite),
            Math.Clamp(wunsch.Y, bereich.Y, bereich.Y + bereich.Hoehe - hoehe),
            breite, hoehe);
    }
}
