namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Der Link hinter dem QR-Code: wer ihn mit seinem Konto öffnet, nimmt dieses Gerät auf.</summary>
public static class Hinzufuegelink
{
    /// <summary>The mediation address, set from the program's settings at the start.</summary>
    public static string Basis { get; set; } = "";

    public static string Baue(string shortId, string code)
        => $"{Basis.TrimEnd('/')}/hinzufuegen?geraet={Uri.EscapeDataString(shortId)}&code={Uri.EscapeDataString(code)}";
}
