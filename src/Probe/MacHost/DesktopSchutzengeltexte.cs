/*
 * Supplies the guardian-angel page's texts in German or English and checks its two inputs, an
 * e-mail address and an optional name. Every lookup reads Hostsprache.Aktuell at the moment of the
 * call, so the page follows whatever language the window service last set. Keys prefixed "z." turn
 * contact states into text, and keys prefixed "g." do the same for failure reasons from the server
 * or the window service.
 */
using System.Net.Mail;
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>Die Texte der Schutzengelseite und ihre zwei Prüfungen, in der Sprache der Hostsprache.</summary>
internal static class DesktopSchutzengeltexte
{
    /// <summary>
    /// Ordinal comparison keeps "erklaerung" and "Erklaerung" apart as two different texts. The
    /// "g." entries are matched against reasons such as "nicht-erreichbar", which Fensterdienst
    /// reports when the server cannot be reached. The "z." entries are matched against contact
    /// states. All other entries are read by their plain key.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En)> Texte = new(StringComparer.Ordinal)
    {
        ["knopf"] = ("Schutzengel", "Guardian angels"),
        ["eintrag"] = ("Schutzengel – Kontakte", "Guardian angels – contacts"),
        ["hostaus"] = ("Der elvavik-Dienst antwortet nicht.", "The elvavik service does not answer."),
        ["erklaerung"] = ("Schutzengel sind vertraute Menschen: öffnet sich während einer Sitzung ein Bankfenster, können Sie sie mit einem Druck alarmieren.", "Guardian angels are people you trust: if a banking window opens during a session, one press alerts them."),
        ["senden"] = ("Familie alarmieren", "Alert my family"),
        ["gesendet"] = ("Ihre Schutzengel wurden per E-Mail alarmiert.", "Your guardian angels were alerted by e-mail."),
        ["teilweise"] = ("Nicht alle Schutzengel waren erreichbar.", "Not every guardian angel could be reached."),
        ["fehler"] = ("Der Alarm ging nicht hinaus.", "The alert did not go out."),
        ["erneut"] = ("Erneut senden", "Send again"),
        ["hinzufuegen"] = ("Schutzengel hinzufügen", "Add a guardian angel"),
        ["info"] = ("Eingeladene bestätigen per Link in ihrer E-Mail; die Einladung gilt zwei Minuten.", "Invitees confirm through the link in their e-mail; the invitation is valid for two minutes."),
        ["abbrechen"] = ("Abbrechen", "Cancel"),
        ["Erklaerung"] = ("Diese Menschen bekommen eine E-Mail, wenn Sie während einer Sitzung Alarm geben.", "These people get an e-mail when you raise the alarm during a session."),
        ["Laden"] = ("Wird geladen …", "Loading …"),
        ["Leer"] = ("Noch keine Schutzengel.", "No guardian angels yet."),
        ["Entfernen"] = ("Entfernen", "Remove"),
        ["EntfernenFrage"] = ("Soll dieser Schutzengel entfernt werden?", "Remove this guardian angel?"),
        ["Entfernt"] = ("Entfernt.", "Removed."),
        ["WirdEntfernt"] = ("Wird entfernt.", "Being removed."),
        ["Name"] = ("Name (freiwillig)", "Name (optional)"),
        ["Email"] = ("E-Mail-Adresse", "E-mail address"),
        ["EmailUngueltig"] = ("Diese E-Mail-Adresse ist ungültig.", "This e-mail address is not valid."),
        ["Senden"] = ("Einladung senden", "Send invitation"),
        ["Gesendet"] = ("Einladung gesendet.", "Invitation sent."),
        ["Aktualisieren"] = ("Aktualisieren", "Refresh"),
        ["z.aktiv"] = ("aktiv", "active"),
        ["z.eingeladen"] = ("eingeladen", "invited"),
        ["z.abgelaufen"] = ("Einladung abgelaufen", "invitation expired"),
        ["z.wird-entfernt"] = ("wird entfernt", "being removed"),
        ["g.nicht-zugeordnet"] = ("Dieser Mac gehört noch zu keinem Konto: scannen Sie zuerst den QR-Code im Startfenster.", "This Mac does not belong to an account yet: scan the QR code in the start window first."),
        ["g.nicht-erreichbar"] = ("Der Server ist nicht erreichbar.", "The server cannot be reached."),
        ["g.doppelt"] = ("Diese E-Mail-Adresse steht schon in der Liste.", "This e-mail address is already listed."),
        ["g.grenze"] = ("Mehr Schutzengel sind nicht möglich.", "No more guardian angels are possible."),
        ["g.unbekannt"] = ("Diesen Kontakt gibt es nicht mehr.", "This contact no longer exists."),
        ["g.fehler"] = ("Das ging nicht. Bitte versuchen Sie es später.", "That did not work. Please try again later."),
    };

    /// <summary>
    /// German is used only for the Deutsch choice and English for every other one. A missing key is
    /// shown as the key itself.
    /// </summary>
    private static string Lies(string schluessel)
        => Texte.TryGetValue(schluessel, out var paar)
            ? (Hostsprache.Aktuell == Hostsprachwahl.Deutsch ? paar.De : paar.En)
            : schluessel;

    /// <summary>
    /// These are computed on each read, so they follow a change of language without being rebuilt.
    /// </summary>
    internal static string Knopf => Lies("knopf");
    internal static string Eintrag => Lies("eintrag");
    internal static string HostAus => Lies("hostaus");

    /// <summary>
    /// T and E both read any key through Lies, with no prefix added.
    /// </summary>
    internal static string T(string schluessel) => Lies(schluessel);
    internal static string E(string schluessel) => Lies(schluessel);

    /// <summary>An unknown or missing reason reads as the general failure.</summary>
    internal static string Fehler(string? grund)
        => Texte.ContainsKey("g." + grund) ? Lies("g." + grund) : Lies("g.fehler");

    /// <summary>
    /// Unlike Fehler, which falls back to the general failure text, an unknown state is shown
    /// unchanged. "aktiv" gives "aktiv" or "active", while a state "xy" with no "z.xy" entry shows
    /// "xy".
    /// </summary>
    internal static string Zustand(string zustand) => Texte.ContainsKey("z." + zustand) ? Lies("z." + zustand) : zustand;

    /// <summary>One address of at most 254 characters, with a dot in its domain.</summary>
    internal static bool EmailGueltig(string? email)
        => email?.Trim() is { Length: > 0 and <= 254 } e
           && MailAddress.TryCreate(e, out var adresse) && adresse.Address == e && adresse.Host.Contains('.');

    /// <summary>Ein getrimmter Name von höchstens 80 Zeichen; leer wird null.</summary>
    internal static string? Name(string? name)
        => name?.Trim() is { Length: > 0 } n ? n[..Math.Min(n.Length, 80)] : null;
}
