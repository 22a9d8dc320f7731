/*
 * Reports the start and end of family sessions to a server over HTTPS and tracks up to four open
 * sessions by their id. MeldeAsync lets one send run at a time through a one-slot semaphore: a
 * start report that finds it busy fails at once, while a single end report may wait for it.
 * SendeAsync posts the host, the secret and the session, and returns null on a failed status or
 * any caught network, JSON or cancellation error. Until disposal, a background loop calls
 * PruefeAsync every three seconds. DisposeAsync then stops the loop, sends an end report for each
 * session still open within three seconds, and disposes the client.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.MacHost;

sealed record Familienalarmsitzung(string Kennung, string[] Verbunden);
/// <summary>Desktop-Host: meldet Beginn und Ende je Familiensitzung am Server.</summary>
internal sealed partial class DesktopFamilienalarm:IAsyncDisposable{
 readonly HttpClient _http;
 readonly string _host;
 readonly Func<string> _geheimnis;
 readonly Func<Familienalarmsitzung?> _aktuell;
 readonly Func<string,Task<bool>> _trennen;
 readonly Func<DateTimeOffset> _uhr;
 readonly Task _beobachter;
 readonly bool _aktiv;
 readonly Dictionary<string,Beobachtung> _offen=new(StringComparer.Ordinal);
 readonly SemaphoreSlim _senden=new(1,1);
 readonly CancellationTokenSource _ende=new();
 int _beendet,_notbremseWartet;
 internal DesktopFamilienalarm(string adresse,string host,Func<string> geheimnis,
 Func<Familienalarmsitzung?> aktuell,Func<string,Task<bool>> trennen,
 HttpMessageHandler? leitung=null,bool beobachten=true,
 Func<DateTimeOffset>? uhr=null){
  _host=host;_geheimnis=geheimnis;_aktuell=aktuell;_trennen=trennen;_uhr=uhr??(()=>DateTimeOffset.UtcNow);
  // Sending is enabled only for an absolute https address. The added trailing slash makes relative
  // request paths resolve beneath the last path segment instead of replacing it.
  _aktiv=Uri.TryCreate(adresse.TrimEnd('/')+"/",UriKind.Absolute,out Uri? basis)&&basis.Scheme==Uri.UriSchemeHttps;
  // Redirects are not followed, so a post never lands on another target.
  _http=leitung==null?new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}):new HttpClient(leitung);
  _http.BaseAddress=_aktiv?basis:null;_http.Timeout=TimeSpan.FromSeconds(10);_http.MaxResponseContentBufferSize=16*1024;
  _beobachter=beobachten?BeobachteAsync():Task.CompletedTask;
 }
 /// <summary>
 /// Drops blank names and ordinal duplicates, then keeps the first 16.
 /// </summary>
 internal static string[] Konten(IEnumerable<string> konten)=>konten
  .Where(k=>!string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal).Take(16).ToArray();
 /// <summary>
 /// Any other value, null included, becomes "fehler".
 /// </summary>
 internal static string Mailstand(string? stand)=>
  stand=="gesendet"||stand=="teilweise"?stand:"fehler";
 internal async Task<string> MeldeAsync(Familienalarmsitzung sitzung,bool beendet){
  // The id must be 32 hex digits without hyphens, matching the "N" format.
  if(!_aktiv||Volatile.Read(ref _beendet)!=0||!Guid.TryParseExact(sitzung.Kennung,"N",out Guid _))return "fehler";
  bool notbremse=false;
  if(!await _senden.WaitAsync(0).ConfigureAwait(false)){
   // While busy, only end reports may wait, and the flag admits just one waiter; disposal cancels
   // that wait.
   if(!beendet||Interlocked.CompareExchange(ref _notbremseWartet,1,0)!=0)return "fehler";
   notbremse=true;
   try{await _senden.WaitAsync(_ende.Token).ConfigureAwait(false);}
   catch(OperationCanceledException){
    Interlocked.Exchange(ref _notbremseWartet,0);
    return "fehler";
   }
  }
  try{
   if(Volatile.Read(ref _beendet)!=0)return "fehler";
   if(!_offen.TryGetValue(sitzung.Kennung,out Beobachtung? beobachtung)){
    // With four sessions tracked, new ids are refused.
    if(_offen.Count>=4)return "fehler";
    Familienalarmsitzung meldung=sitzung with{Verbunden=Konten(sitzung.Verbunden)};
    // The trimmed copy is stored and reused, so account lists passed in later calls for the same
    // id are ignored.
    beobachtung=new Beobachtung(meldung,_uhr());_offen.Add(sitzung.Kennung,beobachtung);
   }
   // Once a session has ended, later calls keep it ended.
   beobachtung.Beendet|=beendet;
   FamilienHostantwort? antwort=await SendeAsync(beobachtung.Sitzung,beobachtung.Beendet,true,_ende.Token).ConfigureAwait(false);
   // A session is removed only after its end report is confirmed with an alarm id; otherwise it
   // stays for a later attempt or for disposal.
   if(beobachtung.Beendet&&antwort?.AlarmId!=null)_offen.Remove(beobachtung.Sitzung.Kennung);
   return antwort?.AlarmId==null?"fehler":Mailstand(antwort.Mailstand);
  }finally{
   _senden.Release();
   if(notbremse)Interlocked.Exchange(ref _notbremseWartet,0);
  }
 }
 async Task<FamilienHostantwort?> SendeAsync(Familienalarmsitzung sitzung,bool beendet,bool neu,CancellationToken ct){
  try{
   // A null or empty secret returns null without sending a request.
   if(!_aktiv||_geheimnis() is not {Length:>0} schluessel)return null;
   using HttpResponseMessage antwort=await _http.PostAsJsonAsync(
    "api/familie/host/"+(neu?"alarm":"stand"),new FamilienHostwunsch(
    _host,schluessel,sitzung.Kennung,beendet,sitzung.Verbunden),ct).ConfigureAwait(false);
   if(!antwort.IsSuccessStatusCode)return null;
   return await antwort.Content.ReadFromJsonAsync<FamilienHostantwort>(ct).ConfigureAwait(false);
  }catch(Exception ausnahme)when(ausnahme is HttpRequestException or OperationCanceledException
   or System.Text.Json.JsonException or IOException or UnauthorizedAccessException){return null;}
 }
 async Task BeobachteAsync(){
  using PeriodicTimer takt=new(TimeSpan.FromSeconds(3));
  try{while(await takt.WaitForNextTickAsync(_ende.Token).ConfigureAwait(false))
   await PruefeAsync().ConfigureAwait(false);
  }catch(OperationCanceledException)when(_ende.IsCancellationRequested){}
 }
 public async ValueTask DisposeAsync(){
  // Only the first call proceeds.
  if(Interlocked.Exchange(ref _beendet,1)!=0)return;
  _ende.Cancel();
  await _beobachter.ConfigureAwait(false);
  // Waiting for the slot lets a running MeldeAsync finish first, so the open sessions are not
  // changed while they are sent.
  await _senden.WaitAsync().ConfigureAwait(false);
  try{
   using CancellationTokenSource frist=new(TimeSpan.FromSeconds(3));
   // The end reports are sent in parallel, and failed ones are ignored.
   await Task.WhenAll(_offen.Values.Select(b=>SendeAsync(b.Sitzung,true,false,frist.Token))).ConfigureAwait(false);
   _offen.Clear();
  }finally{_senden.Release();_http.Dispose();_ende.Dispose();}
 }
 sealed class Beobachtung{internal readonly Familienalarmsitzung Sitzung;internal readonly DateTimeOffset Seit;internal bool Beendet;internal int Endversuche;
  public Beobachtung(Familienalarmsitzung sitzung,DateTimeOffset seit){Sitzung=sitzung;Seit=seit;}}
}
sealed record DesktopFreigabe(string Schluessel,string Betrachter,string Name,DateTime Bis,DesktopRechte Rechte);
