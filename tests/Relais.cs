/*
 * Plays the relay for host tests. An HttpListener on a free local address accepts the one
 * WebSocket the Vermittlungsdienst opens, and a background loop joins its frames into whole
 * messages. Text messages are parsed as JSON and queued for Naechste, while binary ones are only
 * counted in Bilder. The constructor writes optional settings into a fresh temp folder, loads them
 * and starts the service aimed at the listener. SendeAsync then waits for that socket before
 * speaking for a viewer, and disposing disconnects every session before the listener closes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppKit;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.MacHost;

namespace ElvaVik.Probe.MacHost.Tests;

/// <summary>
/// A relay made by the test: the host's Vermittlungsdienst connects to it, the test speaks for the
/// viewers and reads what the host sends them.
/// </summary>
sealed class Relais : IAsyncDisposable
{
    readonly HttpListener _hoerer = new();
    /// <summary>
    /// Continuations run asynchronously, so SetResult in the receive loop does not run a waiting
    /// SendeAsync inline on the loop's own thread.
    /// </summary>
    readonly TaskCompletionSource<WebSocket> _host = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The receive loop fills this and Naechste drains it; messages Naechste skips are gone for
    /// good.
    /// </summary>
    readonly BlockingCollection<JsonNode> _text = new();
    /// <summary>
    /// The receive loop increments this with Interlocked, and tests poll it to see that pictures
    /// are flowing.
    /// </summary>
    public int Bilder;
    public readonly string Ordner = Directory.CreateTempSubdirectory().FullName;
    public readonly Vermittlungsdienst Dienst;
    public readonly DesktopEinstellungen Einstellungen;
    /// <summary>Where the host's log stood when this relay began: what follows is this test's.</summary>
    readonly long _protokollanfang = File.Exists(Vermittlungsdienst.Protokollpfad) ? new FileInfo(Vermittlungsdienst.Protokollpfad).Length : 0;

    /// <summary>
    /// Reads the whole log and drops the bytes that were there before this relay, so only lines
    /// written since then are decoded.
    /// </summary>
    public string Protokoll() => Encoding.UTF8.GetString(File.ReadAllBytes(Vermittlungsdienst.Protokollpfad)[(int)_protokollanfang..]);

    static Relais()
    {
        // The main thread's queue runs for the tests, as it does in the program.
        new Thread(() => NSApplication.SharedApplication.Run()) { IsBackground = true }.Start();
    }

    public Relais(string? einstellungen = null)
    {
        // The listener and the service share this one address, so the service dials straight into
        // this relay.
        var adresse = Start.FreieAdresse();
        _hoerer.Prefixes.Add(adresse);
        _hoerer.Start();
        // Fire-and-forget: only the first connection is accepted, and the loop ends when the
        // socket leaves the Open state or a Close frame arrives.
        _ = Task.Run(async () =>
        {
            var k = await _hoerer.GetContextAsync();
            var socket = (await k.AcceptWebSocketAsync(null)).WebSocket;
            _host.SetResult(socket);
            // Each read takes at most 1 MiB; longer messages arrive over several reads and are
            // joined in ganz.
            var puffer = new byte[1 << 20];
            using var ganz = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var r = await socket.ReceiveAsync(puffer, default);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ganz.Write(puffer, 0, r.Count);
                // A message counts only once its last frame is in, so a 3 MiB picture raises
                // Bilder once, not three times.
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Text) _text.Add(JsonNode.Parse(ganz.ToArray())!);
                else Interlocked.Increment(ref Bilder);
                // Clears the buffer for the next message; without this, messages would run
                // together.
                ganz.SetLength(0);
            }
        });
        // The settings file must be on disk before Lade reads the folder.
        if (einstellungen is not null) File.WriteAllText(Path.Combine(Ordner, "einstellungen.json"), einstellungen);
        Einstellungen = new DesktopEinstellungen(Ordner, Ordner);
        Einstellungen.Lade();
        // The device identity lives in the same temp folder, so every relay gets a fresh one.
        Dienst = new Vermittlungsdienst(adresse, DeviceIdentity.LoadOrCreate(Ordner), Einstellungen, Ordner);
        Dienst.Starte();
    }

    public async Task SendeAsync(object nachricht)
    {
        // Waits up to ten seconds for the host to connect; otherwise WaitAsync throws a
        // TimeoutException.
        var host = await _host.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await host.SendAsync(JsonSerializer.SerializeToUtf8Bytes(nachricht), WebSocketMessageType.Text, true, default);
    }

    public Task AnfrageAsync(string id, bool fremd = false)
        => SendeAsync(new { kind = "anfrage", von = id, id, name = "Name " + id, rueckruf = "+43", schluessel = "s-" + id, fremd });

    /// <summary>The next message of that kind for that viewer; others before it are skipped.</summary>
    public JsonNode Naechste(string art, string an = "b1")
    {
        // Each take waits up to ten seconds, so a steady stream of other messages can keep the
        // search going longer than that.
        while (_text.TryTake(out var n, TimeSpan.FromSeconds(10)))
            if ((string?)n["kind"] == art && (string?)n["an"] == an) return n;
        throw new TimeoutException("Keine Nachricht " + art);
    }

    public static async Task Bis(Func<bool> bedingung)
    {
        // Polls at most 100 times with 50 ms pauses, about five seconds, then asserts once more so
        // a failure shows here.
        for (var i = 0; i < 100 && !bedingung(); i++) await Task.Delay(50);
        Assert.True(bedingung());
    }

    public async ValueTask DisposeAsync()
    {
        // Sessions are ended before the listener closes, while the socket can still carry their
        // end messages.
        await Dienst.TrenneAlleAsync(vomBesitzer: false);
        _hoerer.Close();
    }
}
