namespace ElvaVik.Host.Windows;

/// <summary>Der Stand, aus dem das Tray-Menü gebaut wird.</summary>
public sealed class Menuezustand
{
    public IReadOnlyList<Menuesitzung> Sitzungen { get; init; } = [];
    public IReadOnlyList<Menuefreigabe> Freigaben { get; init; } = [];
    /// <summary>Namen der widerrufenen, nicht gesperrten Betrachter.</summary>
    public IReadOnlyList<string> Getrennte { get; init; } = [];
    public int GesperrteKonten { get; init; }
    public bool AvastVorhanden { get; init; }
    public bool AustauschordnerVorhanden { get; init; }
    public bool AktualisierungMoeglich { get; init; }
    public bool SucheLaeuft { get; init; }
    public string Fassung { get; init; } = "";
    public string? Dienstfassung { get; init; }
}

/// <summary>Ein verbundener Betrachter mit seinen Rechten.</summary>
public sealed record Menuesitzung(string BetrachterId, string Beschriftung, string Rechtesatz,
    bool Eingabe, bool Systemaktionen, bool Zwischenablage, bool Dateien);

/// <summary>Eine Zwölf-Stunden-Freigabe.</summary>
public sealed record Menuefreigabe(string BetrachterId, string Beschriftung, DateTime BisUtc);
