/*
 * Defines a menu entry, nested into a tree through Untermenue, and the JSON settings used to
 * exchange it as text.
 */
using System.Text.Json;

namespace ElvaVik.Shell.Windows;

/// <summary>Ein Punkt der Menüleiste mit seinem Zustand und seinem Untermenü.</summary>
public sealed record Menuepunkt
{
    public string Id { get; init; } = "";
    public string Beschriftung { get; init; } = "";
    public bool Aktiviert { get; init; } = true;
    public bool Ankreuzbar { get; init; }
    public bool Angehakt { get; init; }
    public bool Trenner { get; init; }
    public bool Hervorgehoben { get; init; }
    public bool Infozeile { get; init; }
    public string Hinweis { get; init; } = "";
    public Menuepunkt[] Untermenue { get; init; } = [];
}

public static class Menuevertrag
{
    public const int Port = 5111;
    public const string Pfad = "/menue";

    /// <summary>
    /// Names are written in camelCase, so Beschriftung becomes "beschriftung". Reading accepts any
    /// casing of a name.
    /// </summary>
    public static JsonSerializerOptions Format { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
