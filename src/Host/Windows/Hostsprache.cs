/*
 * Looks up the host's user-interface strings by key and formats them for one chosen language. The
 * choice is kept in Aktuell. It starts from the system UI language, is replaced whenever Bestimme
 * is called, and is read by Text on every call, so a change applies to the next lookup. Each key
 * has a German and an English text. German is shown only for the German choice; every other
 * language shows English but formats dates and numbers in its own culture.
 */
using System.Globalization;

namespace ElvaVik.Host.Windows;

/// <summary>
/// Die Texte der Host-Oberflächen in Deutsch und Englisch; die übrigen Sprachen der Wahl zeigen
/// Englisch.
/// </summary>
public static class Hostsprache
{
    /// <summary>
    /// Keys are compared ordinally and so case-sensitively: "H.Schutz.Titel" is found, while
    /// "h.schutz.titel" is not and comes back unchanged from TextIn. Values are composite format
    /// strings. Entries with {0} or {1} need that many values when passed through Text. "{1:d}" and
    /// "{0:g}" take a date and render it in the short date or general date-time pattern of the
    /// chosen culture. Entries under "H.Schutz." are also reached through Schutztext by their short
    /// key, e.g. Schutztext("Titel") or Schutztext("neustart-hinweis"), so that lowercase key must
    /// keep its exact spelling.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En)> Texte = new(StringComparer.Ordinal)
    {
        ["H.Aktion.Terminal"] = ("Terminal", "Terminal"),
        ["H.Aktion.Systemeinstellungen"] = ("Systemeinstellungen", "System Settings"),
        ["H.Aktion.Finder"] = ("Benutzerordner", "Home folder"),
        ["H.Aktion.Aktivitaetsanzeige"] = ("Aktivitätsanzeige", "Activity Monitor"),
        ["H.Aktualisierung.Neu"] = ("Eine neue Fassung ist da: elvavik Host {0}.", "A new version is available: elvavik Host {0}."),
        ["H.Aktualisierung.Aktuell"] = ("elvavik Host {0} ist aktuell.", "elvavik Host {0} is up to date."),
        ["H.Aktualisierung.Fehler"] = ("Die Suche nach Aktualisierungen ging nicht: {0}", "Checking for updates failed: {0}"),
        ["H.Avast.Titel"] = ("Virenschutz", "Antivirus"),
        ["H.Ballon.TrennenFehler"] = ("Die Verbindung zu {0} ließ sich nicht trennen.", "Could not disconnect {0}."),
        ["H.Chat.Fenstertitel"] = ("Chat mit dem Helfer", "Chat with your helper"),
        ["H.Chat.Eingabe"] = ("Nachricht", "Message"),
        ["H.Chat.Helfer"] = ("Helfer", "Helper"),
        ["H.Chat.Ich"] = ("Ich", "Me"),
        ["H.Chat.Senden"] = ("Senden", "Send"),
        ["H.Datei.Empfangen"] = ("{0} liegt im Austauschordner.", "{0} is in the exchange folder."),
        ["H.Desktop.DiagnoseHinweis"] = ("Der Helfer sieht Akkustand und Netzgeschwindigkeit dieses Macs.", "Your helper sees this Mac's battery and network speed."),
        ["H.Desktop.GeraetebildHinweis"] = ("Der Helfer sieht das Schreibtischbild dieses Macs in seiner Geräteliste.", "Your helper sees this Mac's desktop picture in the device list."),
        ["H.Desktop.Netzmessung.Hinweis"] = ("Die Netzgeschwindigkeit wird gemessen, wenn niemand verbunden ist.", "Network speed is measured while nobody is connected."),
        ["H.Desktop.Speicherfehler"] = ("Die Einstellung ließ sich nicht speichern.", "The setting could not be saved."),
        ["H.Einst.Kopf"] = ("elvavik Host – Einstellungen", "elvavik Host – Settings"),
        ["H.Einst.Reiter.Zugang"] = ("Zugang", "Access"),
        ["H.Einst.Reiter.Rechte"] = ("Rechte", "Rights"),
        ["H.Einst.Reiter.Teilen"] = ("Teilen", "Sharing"),
        ["H.Einst.Reiter.Protokoll"] = ("Protokoll", "Log"),
        ["H.Einst.Reiter.Ueber"] = ("Über", "About"),
        ["H.Einst.Teilen"] = ("Was der Helfer sieht", "What your helper sees"),
        ["H.Einst.TeilenGespeichert"] = ("Gespeichert.", "Saved."),
        ["H.Engel.Titel"] = ("Schutzengel", "Guardian angels"),
        ["H.Engel.Titel.Hinweis"] = ("Vertraute Menschen, die bei einem Alarm eine E-Mail bekommen", "Trusted people who get an e-mail on an alarm"),
        ["H.Gast.Einstellung"] = ("Anfragen von Helfern anderer Anlagen zulassen", "Allow requests from helpers of other installations"),
        ["H.Gast.Hinweis"] = ("Dieser Helfer gehört nicht zu Ihrem Konto. Lassen Sie ihn nur zu, wenn Sie ihn erwarten.", "This helper does not belong to your account. Only admit them if you expect them."),
        ["H.Gast.Frist"] = ("Ohne Antwort verfällt die Anfrage nach zwei Minuten.", "Without an answer the request expires after two minutes."),
        ["H.Gast.Zulassen"] = ("Zulassen", "Admit"),
        ["H.Gast.MitPin"] = ("Mit PIN zulassen", "Admit with PIN"),
        ["H.Kennung.QrAufgenommen"] = ("Aufgenommen in das Konto {0}", "Added to the account {0}"),
        ["H.Kennung.QrAufgenommenAm"] = ("Aufgenommen in das Konto {0} am {1:d}", "Added to the account {0} on {1:d}"),
        ["H.Kennung.MailText"] = ("Meine elvavik-Kennung ist {0}, der Kopplungscode {1}.", "My elvavik id is {0}, the pairing code {1}."),
        ["H.Kennung.Schliessen"] = ("Schließen", "Close"),
        ["H.Kennung.Titel"] = ("Meine Kennung", "My id"),
        ["H.Kennung.Code"] = ("Kopplungscode", "Pairing code"),
        ["H.Kennung.QrGross"] = ("QR-Code vergrößern", "Enlarge the QR code"),
        ["H.Kennung.QrSchliessen"] = ("QR-Code schließen", "Close the QR code"),
        ["H.Kennung.QrHinweis"] = ("Scannen Sie den Code mit dem Telefon, um diesen Mac Ihrem Konto hinzuzufügen, oder öffnen Sie den Link:", "Scan the code with your phone to add this Mac to your account, or open the link:"),
        ["H.Kennung.Mail"] = ("Kennung per E-Mail senden", "Send my id by e-mail"),
        ["H.Kennung.Erlaubnisse"] = ("Erlaubnisse", "Permissions"),
        ["H.Kennung.Bildschirmaufnahme"] = ("Bildschirmaufnahme: {0}", "Screen recording: {0}"),
        ["H.Kennung.Bedienungshilfen"] = ("Bedienungshilfen: {0}", "Accessibility: {0}"),
        ["H.Kennung.Erlaubt"] = ("erlaubt", "allowed"),
        ["H.Kennung.Fehlt"] = ("fehlt – bitte in den Systemeinstellungen erlauben", "missing – please allow it in System Settings"),
        ["H.Pin.Fenstertitel"] = ("Verbindungsanfrage", "Connection request"),
        ["H.Pin.Titel"] = ("Jemand möchte Ihren Bildschirm sehen", "Someone wants to see your screen"),
        ["H.Pin.Warnung"] = ("Sagen Sie die PIN nur durch, wenn Sie diese Person kennen und selbst um Hilfe gebeten haben.", "Only read out the PIN if you know this person and asked for help yourself."),
        ["H.Pin.Durchsagen"] = ("Sagen Sie diese PIN Ihrem Helfer durch.", "Read this PIN to your helper."),
        ["H.Pin.ZwoelfStunden"] = ("Zwölf Stunden ohne neue PIN zulassen", "Admit for twelve hours without a new PIN"),
        ["H.Pin.OhneHaken"] = ("Ohne Haken gilt die PIN nur für diese Verbindung.", "Without the tick the PIN is good for this connection only."),
        ["H.Pin.Abbrechen"] = ("Abbrechen", "Cancel"),
        ["H.Protokoll.Titel"] = ("Protokoll", "Log"),
        ["H.Protokoll.Erklaerung"] = ("Was der Host zuletzt getan hat.", "What the host did lately."),
        ["H.Protokoll.Leer"] = ("Noch nichts protokolliert.", "Nothing logged yet."),
        ["H.Rechte.Titel"] = ("Was Ihr Helfer darf", "What your helper may do"),
        ["H.Rechte.Erklaerung"] = ("Rechte gelten je Verbindung und lassen sich jederzeit ändern.", "Rights apply per connection and can be changed at any time."),
        ["H.Rechte.Niemand"] = ("Gerade ist niemand verbunden.", "Nobody is connected right now."),
        ["H.Rechte.HostAus"] = ("Der elvavik-Dienst antwortet nicht.", "The elvavik service does not answer."),
        ["H.Schild.Sicher"] = ("elvavik-Sitzung", "elvavik session"),
        ["H.Schild.Titel"] = ("Ihr Bildschirm wird geteilt mit", "Your screen is shared with"),
        ["H.Schild.OhneRueckruf"] = ("ohne Rückrufnummer", "no callback number"),
        ["H.Schild.Warnung"] = ("Geben Sie niemals Passwörter oder TANs weiter.", "Never pass on passwords or TANs."),
        ["H.Schild.Beenden"] = ("Sitzung beenden", "End session"),
        ["H.Schild.Verkleinern"] = ("Verkleinern", "Shrink"),
        ["H.Schild.Zurueck"] = ("Schild wieder zeigen", "Show the shield again"),
        ["H.Schild.Verschieben"] = ("Ziehen zum Verschieben", "Drag to move"),
        ["H.Schild.NurVorOrt"] = ("Das geht nur am Mac selbst.", "This only works on the Mac itself."),
        ["H.Schutz.neustart-hinweis"] = ("Ihr Helfer startet gleich neu und verbindet sich danach wieder.", "Your helper is restarting and will connect again."),
        ["H.Schutz.Titel"] = ("Schutzengel", "Guardian angel"),
        ["H.Schutz.Frage"] = ("Ein Bankfenster ist offen, während {0} zusieht. Soll die Sitzung weitergehen?", "A banking window is open while {0} is watching. Go on with the session?"),
        ["H.Schutz.Info"] = ("Halten Sie „Ja“ drei Sekunden gedrückt, um fortzufahren. Bis dahin sieht der Helfer nur Schwarz.", "Hold “Yes” for three seconds to go on. Until then your helper sees black only."),
        ["H.Schutz.ErkennungFehlt"] = ("Die Fenster lassen sich gerade nicht prüfen; die Sitzung bleibt gesperrt.", "The windows cannot be checked right now; the session stays locked."),
        ["H.Schutz.EscFehlt"] = ("Esc beendet die Sitzung erst, wenn elvavik die Tastatur beobachten darf.", "Esc ends the session only once elvavik may observe the keyboard."),
        ["H.Schutz.Ja"] = ("Ja, weiter (halten)", "Yes, go on (hold)"),
        ["H.Tray.Kennung"] = ("Meine Kennung …", "My id …"),
        ["H.Tray.Einstellungen"] = ("Einstellungen …", "Settings …"),
        ["H.Tray.Rechte"] = ("Rechte von {0}", "Rights of {0}"),
        ["H.Tray.Rechte.Hinweis"] = ("Darf: {0}", "May: {0}"),
        ["H.Tray.RechteEingabe"] = ("Maus und Tastatur", "Mouse and keyboard"),
        ["H.Tray.RechteSystem"] = ("Programme starten", "Start programs"),
        ["H.Tray.RechteZwischenablage"] = ("Zwischenablage", "Clipboard"),
        ["H.Tray.RechteDateien"] = ("Dateien", "Files"),
        ["H.Tray.Trennen"] = ("{0} trennen", "Disconnect {0}"),
        ["H.Tray.Trennen.Hinweis"] = ("Beendet die Verbindung sofort.", "Ends the connection at once."),
        ["H.Tray.FreigabeBeenden"] = ("Freigabe für {0} beenden", "End the share for {0}"),
        ["H.Tray.FreigabeBeenden.Hinweis"] = ("Gilt bis {0:g}", "Valid until {0:g}"),
        ["H.Tray.WiederZulassen"] = ("Wieder zulassen: {0}", "Admit again: {0}"),
        ["H.Tray.WiederZulassen.Hinweis"] = ("Hebt den Widerruf dieser Helfer auf.", "Lifts the revocation of these helpers."),
        ["H.Tray.KontenFreigeben"] = ("{0} gesperrte Helfer freigeben", "Unblock {0} blocked helpers"),
        ["H.Tray.KontenFreigeben.Hinweis"] = ("Helfer, die dreimal getrennt wurden, sind fünf Minuten gesperrt.", "Helpers disconnected three times are blocked for five minutes."),
        ["H.Tray.Austausch"] = ("Austauschordner öffnen", "Open the exchange folder"),
        ["H.Tray.Aktualisierung"] = ("Nach Aktualisierungen suchen", "Check for updates"),
        ["H.Tray.AktualisierungLaeuft"] = ("Suche nach Aktualisierungen …", "Checking for updates …"),
        ["H.Tray.Aktualisierung.Hinweis"] = ("Fragt sofort nach einer neuen Fassung.", "Asks for a new version now."),
        ["H.Tray.Fassung"] = ("elvavik Host {0}", "elvavik Host {0}"),
        ["H.Tray.FassungMitDienst"] = ("elvavik Host {0} (Dienst {1})", "elvavik Host {0} (service {1})"),
        ["H.Tray.Diagnose"] = ("Akku und Netzgeschwindigkeit teilen", "Share battery and network speed"),
        ["H.Tray.Geraetebild"] = ("Schreibtischbild teilen", "Share the desktop picture"),
        ["H.Tray.Protokoll"] = ("Protokollordner öffnen", "Open the log folder"),
        ["H.Ueber.Fassung"] = ("Fassung", "Version"),
        ["H.Ueber.Verantwortlich"] = ("Verantwortlich", "Responsible"),
        ["H.Ueber.VerantwortlichText"] = ("elvavik, Wien", "elvavik, Vienna"),
        ["H.Ueber.Lizenz"] = ("Lizenz", "Licence"),
        ["H.Ueber.LizenzText"] = ("Für den privaten Gebrauch.", "For private use."),
        ["H.Ueber.Sicherheit"] = ("Sicherheit", "Security"),
        ["H.Ueber.Sicherheit.Zustimmung"] = ("Niemand verbindet sich ohne Ihre Zustimmung.", "Nobody connects without your consent."),
        ["H.Ueber.Sicherheit.Sichtbar"] = ("Jede Sitzung zeigt ein Schild auf jedem Bildschirm.", "Every session shows a shield on every screen."),
        ["H.Ueber.Sicherheit.Rechte"] = ("Sie bestimmen, was der Helfer darf.", "You decide what your helper may do."),
        ["H.Ueber.Sicherheit.Verschluesselt"] = ("Verbindungen sind verschlüsselt.", "Connections are encrypted."),
        ["H.Ueber.Sicherheit.KeineAufzeichnung"] = ("Sitzungen werden nicht aufgezeichnet.", "Sessions are not recorded."),
        ["H.Ueber.Sicherheit.Diagnose"] = ("Diagnosewerte gehen nur an Ihren Helfer.", "Diagnostics go to your helper only."),
        ["H.Zugang.Fenstertitel"] = ("elvavik Host", "elvavik Host"),
        ["H.Zugang.Titel"] = ("Wie Helfer diesen Mac erreichen", "How helpers reach this Mac"),
        ["H.Zugang.Frage"] = ("Soll jede Verbindung eine PIN brauchen?", "Should every connection need a PIN?"),
        ["H.Zugang.MitPin"] = ("Mit PIN", "With PIN"),
        ["H.Zugang.MitPin.Erklaerung"] = ("Jede Anfrage zeigt eine PIN, die Sie dem Helfer durchsagen.", "Every request shows a PIN that you read to your helper."),
        ["H.Zugang.OhnePin"] = ("Ohne PIN", "Without PIN"),
        ["H.Zugang.OhnePin.Erklaerung"] = ("Helfer Ihres Kontos verbinden sich ohne Rückfrage.", "Helpers of your account connect without asking."),
        ["H.Zugang.Warnung"] = ("Ohne PIN nur, wenn Sie allen Helfern Ihres Kontos vertrauen.", "Without PIN only if you trust every helper of your account."),
        ["H.Zugang.Schliessen"] = ("Schließen", "Close"),
    };

    /// <summary>
    /// A code's index here is the number cast to Hostsprachwahl in Wahl and cast back in TextIn, so
    /// the enum's order has to match this array. Wahl gives (Hostsprachwahl)0 for "de", so German
    /// text appears only if that value is Deutsch. Adding a language means adding its code here and
    /// an enum member at the same position. TextIn passes Codes[(int)sprache] to
    /// CultureInfo.GetCultureInfo, so every entry must be a culture name .NET knows.
    /// </summary>
    private static readonly string[] Codes = ["de", "en", "fr", "it", "es", "nl", "pl", "sv", "uk"];

    /// <summary>Die Sprache von <see cref="Text"/>.</summary>
    public static Hostsprachwahl Aktuell { get; private set; } = Wahl(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

    /// <summary>
    /// Takes a two-letter code, or the system's language for null or empty; an unknown code gives
    /// English.
    /// </summary>
    public static Hostsprachwahl Bestimme(string? code)
        => Aktuell = Wahl(string.IsNullOrEmpty(code) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : code);

    /// <summary>
    /// Lowercases the code with the invariant culture and looks it up; a hit is cast straight to
    /// the enum, and anything else gives Englisch. Examples: "DE" gives index 0, "uk" gives index
    /// 8, and "pt" is not in Codes and gives Englisch. Only exact two-letter matches count, so a
    /// name like "de-AT" also falls back to English. Bestimme substitutes the system language for
    /// null or empty before calling here. The invariant culture's two-letter name "iv" likewise
    /// gives English.
    /// </summary>
    private static Hostsprachwahl Wahl(string code)
        => Array.IndexOf(Codes, code.ToLowerInvariant()) is var i and >= 0 ? (Hostsprachwahl)i : Hostsprachwahl.Englisch;

    /// <summary>
    /// Formats against whatever Aktuell holds at the moment of the call. A later Bestimme changes
    /// the result of the next call, not of texts already produced. TextIn takes an explicit choice
    /// instead.
    /// </summary>
    public static string Text(string schluessel, params object?[] werte) => TextIn(Aktuell, schluessel, werte);

    /// <summary>
    /// Without values the raw text comes back, braces and all, for callers that format it
    /// themselves. An unknown key comes back as it is.
    /// </summary>
    public static string TextIn(Hostsprachwahl sprache, string schluessel, params object?[] werte)
    {
        // A missing key is returned as the text itself instead of throwing, so a mistyped key
        // shows up on screen rather than failing. Any values passed along are ignored in that
        // case, even when werte is not empty.
        if (!Texte.TryGetValue(schluessel, out var paar)) return schluessel;
        // Only the Deutsch choice picks the German text. The choices for "fr", "it", "es", "nl",
        // "pl", "sv" and "uk" all get the English text.
        var text = sprache == Hostsprachwahl.Deutsch ? paar.De : paar.En;
        // String.Format uses the chosen language's culture, not the culture of the text. With the
        // French choice, "H.Kennung.QrAufgenommenAm" shows English words, but "{1:d}" renders the
        // date in the French short pattern, with the day first. A text with more placeholders than
        // values throws FormatException here, e.g. "H.Kennung.MailText" given only one value.
        return werte.Length == 0 ? text
            : string.Format(CultureInfo.GetCultureInfo(Codes[(int)sprache]), text, werte);
    }

    /// <summary>Die Hinweise des Schutzes, nach ihrem kurzen Schlüssel.</summary>
    public static string Schutztext(string schluessel) => Text("H.Schutz." + schluessel);
}
