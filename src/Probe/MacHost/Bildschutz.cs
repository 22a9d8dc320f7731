namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Der Schutz des Bildschirms: solange er gesperrt ist, ist die Generation ungerade, das Bild
/// schwarz, und Zwischenablage und Aktionen werden abgewiesen.
/// </summary>
internal static class Bildschutz
{
    private static long _generation;

    /// <summary>Rises by one at every change between open and locked.</summary>
    internal static long Generation => Interlocked.Read(ref _generation);

    internal static bool Gesperrt => (Generation & 1) != 0;

    /// <summary>Sperrt oder öffnet; nur ein Wechsel zählt die Generation weiter.</summary>
    internal static void Setze(bool gesperrt)
    {
        long alt;
        do
        {
            alt = Interlocked.Read(ref _generation);
            if (((alt & 1) != 0) == gesperrt) return;
        }
        while (Interlocked.CompareExchange(ref _generation, alt + 1, alt) != alt);
    }
}
