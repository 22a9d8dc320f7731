namespace ElvaVik.Shell.Windows;

/// <summary>Wie viel eine Probe höchstens lädt und sendet, und in welcher Zeit.</summary>
public sealed record Durchsatzgrenzen(long DownloadBytes, long UploadBytes, TimeSpan Zeit)
{
    public static readonly Durchsatzgrenzen Normal = new(10_485_760, 5_242_880, TimeSpan.FromSeconds(15));
}

/// <summary>Eine Messung in beiden Richtungen.</summary>
public sealed record Durchsatzmessung(DateTimeOffset BeginnUtc, DateTimeOffset EndeUtc, string Server,
    Durchsatzrichtung Download, Durchsatzrichtung Upload);

/// <summary>
/// One direction: status "gemessen", "zu-kurz", "abgebrochen", "fehler" or "kosten"; Sekunden is the
/// time that counts for the rate, GesamtSekunden the whole time including the start.
/// </summary>
public sealed record Durchsatzrichtung(string Status, double? Mbit, long Bytes, double Sekunden, double? GesamtSekunden);

/// <summary>Das Netz, in dem gemessen wird: seine Kennung, ob es sparsam ist und ob gemessen werden darf.</summary>
public sealed record Durchsatznetz(string Kennung, bool Sparsam, bool Erlaubt);
