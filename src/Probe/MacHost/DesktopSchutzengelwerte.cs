using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.MacHost;

/// <summary>Die Schutzengelkontakte, wie der Fensterdienst sie liefert.</summary>
internal sealed record DesktopSchutzengelstand(bool Erreichbar, bool Zugeordnet, FamilienHostkontakt[] Kontakte, string? Grund = null);

/// <summary>Ein Kontakt zum Einladen (E-Mail und Name) oder zum Entfernen (Id).</summary>
internal sealed record DesktopSchutzengelwunsch(string? Email, string? Name, string? Id = null);

/// <summary>Ob eine Änderung gelang, sonst der Grund.</summary>
internal sealed record DesktopSchutzengelergebnis(bool Ok, string? Grund);
