using System.Text.Json;
using CoreGraphics;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Führt Maus und Tastatur eines Betrachters auf dem Mac aus: ein Punkt im Bild, das er bekommt, wird
/// über den Bereich der laufenden Aufnahme in den Desktop abgebildet; jedes Ereignis geht als CGEvent
/// an den HID-Punkt, markiert als Ferneingabe.
/// </summary>
internal sealed class Ferneingabe
{
    /// <summary>The source user data that SchutzengelMac and Sitzungsschild take for remote input.</summary>
    internal const long Kennung = 86_042_526_962_255L;

    private readonly object _sperre = new();
    private IDesktopAufnahme? _aufnahme;
    private CGPoint _zeiger;
    private bool _links, _rechts;

    /// <summary>The capture whose picture the viewers get, from DesktopAufnahmewahl; null while none runs.</summary>
    internal void Uebernimm(IDesktopAufnahme? aufnahme) { lock (_sperre) _aufnahme = aufnahme; }

    /// <summary>
    /// move (x, y in the picture's pixels), button (knopf "links" or "rechts", unten), wheel (schritte,
    /// lines), key (code, unten), char (text). A message without its fields does nothing.
    /// </summary>
    internal void Fuehre(string art, JsonElement w)
    {
        lock (_sperre)
            switch (art)
            {
                case "move" when Zahl(w, "x") is { } x && Zahl(w, "y") is { } y && _aufnahme is { Breite: > 0, Hoehe: > 0 } a:
                    var b = a.Bereich;
                    _zeiger = new CGPoint(b.X + x * b.Breite / a.Breite, b.Y + y * b.Hoehe / a.Hoehe);
                    // A move with a button held is a drag.
                    Poste(new CGEvent(null, _links ? CGEventType.LeftMouseDragged : _rechts ? CGEventType.RightMouseDragged : CGEventType.MouseMoved,
                        _zeiger, CGMouseButton.Left));
                    return;
                case "button" when Vermittlungsdienst.Text(w, "knopf") is "links" or "rechts" && Schalter(w, "unten") is { } unten:
                    var links = Vermittlungsdienst.Text(w, "knopf") == "links";
                    if (links) _links = unten; else _rechts = unten;
                    Poste(new CGEvent(null, (links, unten) switch
                    {
                        (true, true) => CGEventType.LeftMouseDown,
                        (true, false) => CGEventType.LeftMouseUp,
                        (false, true) => CGEventType.RightMouseDown,
                        _ => CGEventType.RightMouseUp,
                    }, _zeiger, links ? CGMouseButton.Left : CGMouseButton.Right));
                    return;
                case "wheel" when Zahl(w, "schritte") is { } schritte:
                    Poste(new CGEvent(null, CGScrollEventUnit.Line, (int)schritte));
                    return;
                case "key" when Zahl(w, "code") is { } code && Schalter(w, "unten") is { } gedrueckt:
                    Poste(new CGEvent(null, (ushort)code, gedrueckt));
                    return;
                case "char" when Vermittlungsdienst.Text(w, "text") is { } text:
                    // Each character goes as its own key press that carries it, whatever the keyboard layout.
                    foreach (var zeichen in text.EnumerateRunes())
                        foreach (var druck in new[] { true, false })
                        {
                            var e = new CGEvent(null, 0, druck);
                            e.SetUnicodeString(zeichen.ToString());
                            Poste(e);
                        }
                    return;
            }
    }

    private static void Poste(CGEvent e)
    {
        using (e)
        {
            e.SetValueField(CGEventField.EventSourceUserData, Kennung);
            CGEvent.Post(e, CGEventTapLocation.HID);
        }
    }

    private static double? Zahl(JsonElement w, string name)
        => w.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.Number ? wert.GetDouble() : null;

    private static bool? Schalter(JsonElement w, string name)
        => w.TryGetProperty(name, out var wert) && wert.ValueKind is JsonValueKind.True or JsonValueKind.False ? wert.GetBoolean() : null;
}
