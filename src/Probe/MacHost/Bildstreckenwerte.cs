namespace ElvaVik.Probe.MacHost;

/// <summary>Die Werte der Bildstrecke als eine Protokollzeile.</summary>
internal static class Bildstreckenwerte
{
    internal static string Diagnose(string werte, Version? fassung, string technik)
        => $"Bildstrecke {fassung?.ToString(3) ?? "?"}: {werte} ({technik})";
}
