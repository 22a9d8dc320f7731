using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Der gesamte Inhalt des Probe-Desktops.
/// </summary>
/// <param name="Menue">Die Menüpunkte.</param>
/// <param name="Einstellungen">Der Einstellungsstand.</param>
/// <param name="Pins">Die Zeilen der PIN-Tabelle.</param>
/// <param name="Aktion">Die letzte Folge eines Schaltflächendrucks.</param>
/// <param name="Meldung">Die Statuszeile.</param>
/// <param name="Austauschordner">Der Austauschordner.</param>
internal sealed record DesktopUiStand(
    Menuepunkt[] Menue,
    DesktopEinstellungsstand Einstellungen,
    DesktopPinAnzeige[] Pins,
    string Aktion,
    string Meldung,
    string Austauschordner);

/// <summary>Eine Zeile der PIN-Tabelle.</summary>
/// <param name="Id">Das Handle der Zeile.</param>
/// <param name="Pin">Die PIN.</param>
/// <param name="Name">Die Person.</param>
/// <param name="Rueckruf">Der Rückruf.</param>
/// <param name="ZwoelfStunden">Ablauf nach zwölf Stunden.</param>
/// <param name="Rechte">Was diese Verbindung darf.</param>
/// <param name="Fremd">Von einer anderen Anlage zugelassen.</param>
internal sealed record DesktopPinAnzeige(string Id, string Pin, string Name, string Rueckruf, bool ZwoelfStunden, DesktopRechte Rechte, bool Fremd = false);

/// <summary>Der Druck auf eine Zeile der PIN-Tabelle.</summary>
/// <param name="Id">Die Zeile, an der der Druck erfolgt.</param>
/// <param name="ZwoelfStunden">Ablauf nach zwölf Stunden.</param>
/// <param name="Rechte">Die gewählten Rechte.</param>
/// <param name="Abbrechen">Wahl im Bestätigungsfenster.</param>
/// <param name="Zulassen">Wahl im Bestätigungsfenster.</param>
/// <param name="MitPin">Mit PIN.</param>
internal sealed record DesktopPinWahl(
    string Id,
    bool ZwoelfStunden,
    DesktopRechte Rechte,
    bool Abbrechen = false,
    bool Zulassen = false,
    bool MitPin = false);
