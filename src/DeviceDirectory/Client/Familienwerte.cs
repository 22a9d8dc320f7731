namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Ein Schutzengelkontakt: Zustand "aktiv", "eingeladen", "abgelaufen" oder "wird-entfernt".</summary>
public sealed record FamilienHostkontakt(string Id, string Name, string Email, string Zustand);

/// <summary>Eine Meldung des Hosts über eine Sitzung an die Familie.</summary>
public sealed record FamilienHostwunsch(string Host, string Schluessel, string Sitzung, bool Beendet, string[] Konten);

/// <summary>
/// The server's answer: the alarm's id, how its mails went, and whether a family member asked to
/// end the session.
/// </summary>
public sealed record FamilienHostantwort(string? AlarmId, string? Mailstand, bool Trennen = false);
