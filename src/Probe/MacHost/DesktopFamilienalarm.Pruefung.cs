using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.MacHost;

/// <summary>Die Prüfung alle drei Sekunden: Endmeldungen für vergangene Sitzungen, Trennwünsche für laufende.</summary>
internal sealed partial class DesktopFamilienalarm{
 /// <summary>So many unanswered end reports, then a session is given up.</summary>
 internal const int MaxEndversuche=5;
 internal async Task PruefeAsync(){
  // A send already in progress makes this tick skip.
  if(!_aktiv||Volatile.Read(ref _beendet)!=0||!await _senden.WaitAsync(0).ConfigureAwait(false))return;
  List<string> trennen=new();
  try{
   string? aktuell=_aktuell()?.Kennung;
   // A session that is no longer the current one gets end reports until one is answered or the
   // tries run out; a current one is asked whether the family wants it ended.
   foreach(Beobachtung beobachtung in _offen.Values.ToArray()){
    beobachtung.Beendet|=beobachtung.Sitzung.Kennung!=aktuell;
    FamilienHostantwort? antwort=await SendeAsync(beobachtung.Sitzung,beobachtung.Beendet,false,_ende.Token).ConfigureAwait(false);
    if(beobachtung.Beendet){
     if(antwort?.AlarmId!=null||++beobachtung.Endversuche>=MaxEndversuche)_offen.Remove(beobachtung.Sitzung.Kennung);
    }else if(antwort?.Trennen==true)trennen.Add(beobachtung.Sitzung.Kennung);
   }
  }finally{_senden.Release();}
  // Outside the lock: ending the session may itself lead to reports.
  foreach(string kennung in trennen)await _trennen(kennung).ConfigureAwait(false);
 }
}
