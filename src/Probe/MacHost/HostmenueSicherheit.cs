using System.Security.Cryptography;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Der gemeinsame Geheimnisspeicher von Hostmenü und Rechner. Der Pfad, die Überprüfung und die Berichtigung sind bewusst gemeinsam:
/// sie dürfen auf beiden Seiten nicht auseinanderlaufen.
/// </summary>
internal static class HostmenueSicherheit
{
    /// <summary>
    /// Both sides derive the key path from this single property; Serverziel reuses it with no owner
    /// and restriction on, so changing it moves both ends together.
    /// </summary>
    internal static string Clientpfad
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik", "hostmenue-ui.key");

    /// <summary>
    /// Der Pfad, die Überprüfung der Fassung und der Besitzer – alles aus einer einzigen Bestimmung.
    /// </summary>
    internal static (string Pfad, int? Besitzer, bool Beschraenken) Serverziel()
        => (Clientpfad, null, true);

    /// <summary>
    /// Auf macOS ist kein Besitzerwechsel nötig; die Datei gilt immer als richtig zugeordnet.
    /// </summary>
    internal static bool SetzeBesitzer(string pfad, int? besitzer) => true;
}
