/*
 * Calls the mediation server's family endpoints for this host: it lists the host's guardian-angel
 * contacts, invites one by e-mail and removes one by id. Every request carries the host name and a
 * key. The key delegate is called afresh for each request: GET and DELETE send it in the query
 * string, POST sends it in the JSON body.
 */
using System.Net.Http.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Die Schutzengelkontakte dieses Hosts an der Familienschnittstelle der Vermittlung.</summary>
public sealed class FamilienHostclient
{
    private readonly HttpClient _http;
    private readonly string _host;
    private readonly Func<string> _schluessel;

    public FamilienHostclient(string vermittlung, string host, Func<string> schluessel, HttpMessageHandler? leitung = null)
    {
        _http = leitung is null ? new HttpClient() : new HttpClient(leitung);
        // Trimming the slashes and adding back exactly one makes relative paths such as
        // "api/familie/host/kontakte" resolve below the given base path, whether or not that path
        // ended in a slash.
        _http.BaseAddress = new Uri(vermittlung.TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromSeconds(10);
        _host = host;
        _schluessel = schluessel;
    }

    /// <summary>
    /// Both values are escaped, so characters such as '&amp;' or '=' in the host name or key cannot
    /// split the query.
    /// </summary>
    private string Ausweis => $"host={Uri.EscapeDataString(_host)}&schluessel={Uri.EscapeDataString(_schluessel())}";

    public async Task<FamilienHostkontakte> KontakteAsync()
        => await _http.GetFromJsonAsync<FamilienHostkontakte>("api/familie/host/kontakte?" + Ausweis)
           ?? throw new HttpRequestException("Leere Antwort");

    public Task<FamilienHostergebnis> EinladenAsync(string email, string? name)
        => AntwortAsync(_http.PostAsJsonAsync("api/familie/host/kontakte", new { host = _host, schluessel = _schluessel(), email, name }));

    public Task<FamilienHostergebnis> EntfernenAsync(string id)
        => AntwortAsync(_http.DeleteAsync($"api/familie/host/kontakte/{Uri.EscapeDataString(id)}?" + Ausweis));

    private static async Task<FamilienHostergebnis> AntwortAsync(Task<HttpResponseMessage> anfrage)
    {
        using var antwort = await anfrage;
        antwort.EnsureSuccessStatusCode();
        // A non-success status has already thrown on the line above. A body of JSON null also ends
        // in HttpRequestException, so callers get either a result or an exception, never null.
        return await antwort.Content.ReadFromJsonAsync<FamilienHostergebnis>() ?? throw new HttpRequestException("Leere Antwort");
    }
}

/// <summary>Ob das Gerät einem Konto gehört, und seine Kontakte.</summary>
public sealed record FamilienHostkontakte(bool Zugeordnet, FamilienHostkontakt[] Kontakte);

/// <summary>Ob eine Änderung gelang, sonst der Grund.</summary>
public sealed record FamilienHostergebnis(bool Ok, string? Grund);
