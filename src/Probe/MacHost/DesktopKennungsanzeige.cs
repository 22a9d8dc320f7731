/*
 * Builds localized display texts for the device identifier: an account-link notice, a mail body
 * and a mailto link.
 */
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>Texte zur Anzeige der Gerätekennung.</summary>
internal static class DesktopKennungsanzeige
{
    /// <summary>Meldet die Zuordnung zum Konto; das Datum nur, wenn
    /// <c>kontozuordnung.txt</c> zum angegebenen Konto passt.</summary>
    internal static string Aufgenommen(string konto, string ordner)
    {
        DateTime? geschrieben = null;
        try
        {
            // A null folder, a missing file, another account or an I/O error leave geschrieben
            // null, which selects the text without a date; the match trims the file content and
            // ignores case.
            string datei = ordner == null ? null : Path.Combine(ordner, "kontozuordnung.txt");
            if (datei != null && File.Exists(datei)
                && string.Equals(File.ReadAllText(datei).Trim(), konto, StringComparison.OrdinalIgnoreCase))
                geschrieben = File.GetLastWriteTimeUtc(datei);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return geschrieben is { } zeit
            ? Hostsprache.Text("H.Kennung.QrAufgenommenAm", konto, zeit.ToLocalTime())
            : Hostsprache.Text("H.Kennung.QrAufgenommen", konto);
    }

    internal static string Mailtext(string kennung, string code)
        => Hostsprache.Text("H.Kennung.MailText", kennung, code);

    /// <summary>
    /// The body is escaped so spaces and line breaks survive in the URI; no recipient is set.
    /// </summary>
    internal static string Mailadresse(string kennung, string code)
        => "mailto:?subject=elvavik&body=" + Uri.EscapeDataString(Mailtext(kennung, code));
}
