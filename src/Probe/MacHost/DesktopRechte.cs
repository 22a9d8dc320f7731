namespace ElvaVik.Probe.MacHost;

/// <summary>Die Rechte, die ein verbundenes Gerät in der Sitzung hat; das Bild ist immer erlaubt.</summary>
internal sealed record DesktopRechte(bool Eingabe = true, bool System = true,
    bool Zwischenablage = true, bool Dateien = true)
{
    /// <summary>
    /// "bild" always comes first, and the order is fixed, with system last. The defaults give
    /// "bild,eingabe,zwischenablage,dateien,system", and with all four rights off the result is
    /// "bild".
    /// </summary>
    internal string AlsText()
        => string.Join(",", new (bool Ein, string Wort)[] {
            (true, "bild"), (Eingabe, "eingabe"), (Zwischenablage, "zwischenablage"),
            (Dateien, "dateien"), (System, "system") }
           .Where(x => x.Ein).Select(x => x.Wort));

    /// <summary>Ob eine Nachrichtenart unter den aktuellen Rechten zulässig ist.</summary>
    internal bool Erlaubt(string art) => art switch {
        "move" or "char" or "button" or "wheel" or "key" => Eingabe,
        "clip-get" or "clip-set" => Zwischenablage,
        { } a when a.StartsWith("file-", StringComparison.Ordinal) => Dateien,
        "sa-run" or "qf-run" or "aktion" or "cad" => System, _ => true };

    /// <summary>Kehrt eines der vier Rechte um; unbekannte Felder ändern nichts.</summary>
    internal DesktopRechte Schalte(string feld)
        => feld switch {
            "eingabe" => this with { Eingabe = !Eingabe },
            "system" => this with { System = !System },
            "zwischenablage" => this with { Zwischenablage = !Zwischenablage },
            "dateien" => this with { Dateien = !Dateien },
            _ => this };
}
