using System;
using System.Collections.Generic;
// ÉBAUCHE : remplie par son issue.
class Recorder {
    public static bool ScreenOn { get { return Settings.Bool("featScreen"); } }
    public string CurrentId;
    public bool InGame { get { return CurrentId != null; } }
    public void Start() { }
    public void Shutdown() { }
    public Dictionary<string, object> Snapshot() { return J.New(); }
    public Dictionary<string, object> TestObs() { throw new NotImplementedException(); }
    public void ObsReset() { }
    public void ScreenSettingsChanged() { }
    public Dictionary<string, object> ScreenToggle() { throw new NotImplementedException(); }
    public Dictionary<string, object> SaveReplay() { throw new NotImplementedException(); }
}
