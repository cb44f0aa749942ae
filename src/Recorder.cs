/*
 * Watches for a game about once a second on a background thread, drives OBS over obs-websocket 5,
 * and keeps the game's record on disk current. Tick picks the branch each round. A tracked other
 * game ends when its process is gone. A tracked client game feeds live events into Update and ends
 * after three failed polls, or stopDelay seconds after GameEnd. With no game tracked, a live match
 * that has not ended starts one; otherwise OtherGames may. Begin resets the per-game state under
 * Lock and starts recording, and EndGame stops it, merges the result through Store and runs
 * Highlights. Screen recording and replay saving reuse the one ObsSocket that Obs rebuilds on
 * demand under ObsLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// L'enregistreur (Program.Rec) : il guette une game (client League, ou un autre jeu surveillé),
// pilote OBS par obs-websocket 5 et tient la fiche de la game à jour à travers Games.
// Il porte aussi l'enregistrement de l'écran (F8) et la « dernière minute » (replay buffer).
class Recorder {
    /// <summary>
    /// Read from settings on every access, so turning the feature off takes effect on the next tick
    /// or call. The reconnect loop, screen recording and replay saving all depend on it.
    /// </summary>
    public static bool ScreenOn { get { return Settings.Bool("featScreen"); } }
    /// <summary>
    /// These names must match the scenes and inputs that ObsSetup.Configure writes, because
    /// SetInputSettings and SetCurrentProgramScene address them by name.
    /// </summary>
    const string GameScene = "Jeu", ScreenScene = "Écran", Capture = "Capture du jeu";
    /// <summary>
    /// The locks are separate so that a slow OBS call under ObsLock or ScreenLock does not hold up
    /// Snapshot, which takes only Lock.
    /// </summary>
    static readonly object Lock = new object();        // état de la game
    static readonly object ObsLock = new object();     // connexion à OBS
    static readonly object ScreenLock = new object();  // enregistrement de l'écran

    /// <summary>
    /// Null between games. Begin sets it under Lock and EndGame clears it. SaveReplay uses it to
    /// send a clip either to the game or to the screen clips.
    /// </summary>
    public string CurrentId;
    public bool InGame { get { return CurrentId != null; } }
    Thread thread;
    volatile bool stopping;
    // Game en cours : fiche de départ, noms du joueur, événements vus, compteurs.
    Dictionary<string, object> game;
    /// <summary>
    /// Name variants of the local player taken from activePlayer. It is empty for other games, so
    /// IsMe matches nothing.
    /// </summary>
    string[] me = new string[0];
    /// <summary>
    /// Update walks the whole event list of every poll, so this set of EventIDs makes sure each
    /// event is counted once.
    /// </summary>
    readonly HashSet<string> seen = new HashSet<string>();
    readonly List<object> events = new List<object>();
    /// <summary>
    /// misses counts consecutive polls that returned nothing. pid is the tracked other game's
    /// process, and lastPid is the one just ended, which is passed to OtherGames.Find.
    /// </summary>
    int kills, deaths, assists, multi, misses, pid, lastPid;
    /// <summary>
    /// Subtracted from EventTime to place events in the video. For example, if a game is detected
    /// at gameTime 30 and OBS takes 4 s to start, this is 34, and a kill at 94 gets t = 60.
    /// </summary>
    double startGameTime;            // gameTime au début de la vidéo
    /// <summary>
    /// Restarted once StartRecord succeeds, so Elapsed approximates the video's length for the
    /// duration and replay offsets.
    /// </summary>
    Stopwatch clock = new Stopwatch();  // temps écoulé dans la vidéo
    /// <summary>
    /// recording is true only after StartRecord succeeded for this game, and only then does EndGame
    /// call StopRecord. ignored keeps the ignored-mode log line to once per live match.
    /// </summary>
    bool recording, ignored;
    /// <summary>
    /// Set when GameEnd is first seen. Tick ends the game once stopDelay seconds have passed since
    /// then.
    /// </summary>
    DateTime? endAt;
    string error;
    // OBS
    volatile ObsSocket obs;
    string obsVersion, obsError;
    Process launched;
    DateTime nextTry;
    /// <summary>
    /// Non-null exactly while a screen recording runs; its Elapsed becomes the clip's duration.
    /// </summary>
    volatile Stopwatch screenClock;

    /// <summary>
    /// Unwraps the AggregateException thrown by the blocking Wait and Result calls in ObsSocket, so
    /// the logs show the real cause.
    /// </summary>
    static string Msg(Exception e) { return e.GetBaseException().Message; }

    /// <summary>
    /// A background thread, so it does not keep the process alive.
    /// </summary>
    public void Start() {
        thread = new Thread(Loop) { IsBackground = true, Name = "enregistreur" };
        thread.Start();
    }

    /// <summary>
    /// Errors from a tick are logged and the loop goes on. The one-second pause is split into 100
    /// ms steps, so Shutdown's flag is noticed within about 100 ms.
    /// </summary>
    void Loop() {
        while (!stopping) {
            try { Tick(); } catch (Exception e) { Log.Write("Enregistreur : " + Msg(e)); }
            for (int i = 0; i < 10 && !stopping; i++) Thread.Sleep(100);
        }
    }

    // Un tour par seconde : suivre la game en cours, ou en chercher une.
    void Tick() {
        // L'écran a besoin du replay buffer : OBS connecté (lancé au besoin) dès que la fonction est active.
        if (ScreenOn && DateTime.Now >= nextTry && (obs == null || !obs.Alive)) {
            // Limits reconnect attempts to one every 15 seconds. Failures are ignored here because
            // Obs already logs each new error message.
            nextTry = DateTime.Now.AddSeconds(15);
            try { Obs(true); } catch { }
        }
        // Read under Lock because Begin and EndGame replace game, and Shutdown can reach EndGame
        // from another thread.
        string kind; lock (Lock) kind = game == null ? null : J.Str(game, "kind");
        // Other games are not polled; they end only when their process is no longer alive.
        if (kind == "autre") { if (!OtherGames.Alive(pid)) EndGame("jeu fermé"); return; }
        // The HTTP poll is made only when a process with that name exists, unless the check is
        // switched off.
        var data = Program.SkipProcessCheck || Running("League of Legends") ? Live() : null;
        if (kind == "lol") {
            // One failed poll, such as a 3 s timeout, is tolerated. Three failures in a row end
            // the game, and any success resets the count.
            if (data == null) { if (++misses >= 3) EndGame("le client ne répond plus"); return; }
            misses = 0;
            Update(data);
            // For example, with stopDelay 10 the game ends on the first tick at least 10 s after
            // GameEnd was seen.
            if (endAt != null && (DateTime.Now - endAt.Value).TotalSeconds >= Settings.Num("stopDelay")) EndGame("fin de la game");
            return;
        }
        // Une game finie que le client montre encore (écran de fin) ne se réenregistre pas.
        if (data != null && !J.List(J.D(data, "events"), "Events").OfType<Dictionary<string, object>>().Any(e => J.Str(e, "EventName") == "GameEnd")) {
            string mode = J.Str(J.D(data, "gameData"), "gameMode");
            // The ignored flag stays set while the match stays live, and resets below when no live
            // match is found.
            if (Settings.IgnoredModes.Contains(mode)) {
                if (!ignored) Log.Write("Game en mode " + mode + " : non enregistrée (mode ignoré).");
                ignored = true; return;
            }
            StartLol(data); return;
        }
        ignored = false;
        // Other games are searched only when no live client match was found this tick.
        if (OtherGames.Enabled) { var f = OtherGames.Find(lastPid); if (f != null) StartOther(f); }
    }

    static bool Running(string name) {
        // Each Process handle returned is disposed; only the count matters.
        var ps = Process.GetProcessesByName(name);
        foreach (var p in ps) p.Dispose();
        return ps.Length > 0;
    }

    // allgamedata du client League, ou null (pas de game, client fermé).
    static Dictionary<string, object> Live() {
        try {
            // The 3 s timeouts bound how long one tick can block. A null proxy keeps this local
            // request off any system proxy.
            var rq = (HttpWebRequest)WebRequest.Create(Program.LiveUrl + "allgamedata");
            rq.Proxy = null; rq.Timeout = 3000; rq.ReadWriteTimeout = 3000;
            // Le client signe lui-même son certificat : accepté pour 127.0.0.1 seulement.
            rq.ServerCertificateValidationCallback = (s, c, ch, err) => err == System.Net.Security.SslPolicyErrors.None || rq.RequestUri.Host == "127.0.0.1";
            using (var res = rq.GetResponse())
            using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
                var d = J.Obj(r.ReadToEnd());
                // A reply without gameData counts as no match. Every exception also yields null,
                // so callers treat a network failure and no game alike.
                return J.D(d, "gameData") != null ? d : null;
            }
        } catch { return null; }
    }

    /// <summary>
    /// Strips the fixed prefix, for example "game_character_displayname_Foo" becomes "Foo". Any
    /// other form, or a missing value, gives null.
    /// </summary>
    static string Key(Dictionary<string, object> p) {
        string raw = J.Str(p, "rawChampionName");
        const string pre = "game_character_displayname_";
        return raw != null && raw.StartsWith(pre) ? raw.Substring(pre.Length) : null;
    }

    /// <summary>
    /// Case-insensitive match against any of the player's name variants; a null name never matches.
    /// </summary>
    bool IsMe(string name) { return name != null && me.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)); }

    void StartLol(Dictionary<string, object> data) {
        var ap = J.D(data, "activePlayer");
        // Up to three variants are kept, with blank ones dropped.
        me = new[] { J.Str(ap, "riotId"), J.Str(ap, "riotIdGameName"), J.Str(ap, "summonerName") }.Where(s => !string.IsNullOrEmpty(s)).ToArray();
        var all = J.List(data, "allPlayers").OfType<Dictionary<string, object>>().ToList();
        // The first player whose riotId, summonerName or riotIdGameName matches any variant.
        var mine = all.FirstOrDefault(p => IsMe(J.Str(p, "riotId")) || IsMe(J.Str(p, "summonerName")) || IsMe(J.Str(p, "riotIdGameName")));
        var gd = J.D(data, "gameData");
        // The kind "lol" is what Tick tests to route later ticks to the polling branch.
        var g = NewGame("lol", "League of Legends", J.Str(mine, "championName"), Key(mine));
        g["mode"] = J.Str(gd, "gameMode"); g["mapNumber"] = J.Num(gd, "mapNumber"); g["skin"] = J.Num(mine, "skinID");
        g["players"] = all.Select(p => (object)J.New("name", J.Str(p, "riotId") ?? J.Str(p, "summonerName"), "champion", J.Str(p, "championName"),
            "championKey", Key(p), "team", J.Str(p, "team"), "position", J.Str(p, "position"), "me", p == mine)).ToArray();
        // Passes the gameTime at detection as the zero for event offsets. Update then runs at
        // once, so events already in this first poll are recorded.
        Begin(g, ObsSetup.LeagueWindow, J.Num(gd, "gameTime"));
        Update(data);
    }

    void StartOther(OtherGames.Found f) {
        // pid is written under Lock because EndGame reads it under Lock.
        me = new string[0];
        lock (Lock) pid = f.Pid;
        OtherGames.SaveIconByPid(f.Pid, f.Exe);
        // Zero, because other games report no event times.
        Begin(NewGame("autre", f.Exe, f.Name, null), f.Window, 0);
    }

    static Dictionary<string, object> NewGame(string kind, string exe, string champion, string key) {
        // The full template of a record. Later changes are merged into it field by field through
        // Store.
        return J.New("kind", kind, "exe", exe, "startedAt", Games.Now(), "mode", null, "mapNumber", 0, "champion", champion,
            "championKey", key, "skin", 0, "players", new object[0], "events", new object[0],
            "kda", J.New("kills", 0, "deaths", 0, "assists", 0), "multikill", 0, "status", "en cours",
            "video", J.New("status", "enregistrement"), "star", false, "note", "", "notes", new Dictionary<string, object>(),
            "custom", new object[0], "clips", new object[0]);
    }

    // Début de game : la fiche, puis OBS (écran arrêté, capture sur la fenêtre du jeu, scène « Jeu »).
    void Begin(Dictionary<string, object> g, string window, double gameTime) {
        string id = Games.NewId(DateTime.Now);
        g["id"] = id;
        bool auto = Settings.Bool("obsAuto");
        // With obsAuto off, the record says there is no video and OBS is never contacted.
        if (!auto) g["video"] = J.New("status", "aucune");
        lock (Lock) {
            // All per-game fields are reset in one lock, so Snapshot never sees a mix of two
            // games.
            game = g; CurrentId = id; seen.Clear(); events.Clear();
            kills = deaths = assists = multi = misses = 0; endAt = null; recording = false; error = null;
            startGameTime = gameTime; clock = Stopwatch.StartNew();
        }
        // Saved before any OBS work, so the record exists even if recording fails, and Store can
        // find it through Games.Load.
        Games.Save(g);
        Log.Write("Game " + id + " (" + J.Str(g, "champion") + ", " + (J.Str(g, "mode") ?? J.Str(g, "exe")) + ") : début.");
        if (!auto) return;
        var wait = Stopwatch.StartNew();
        try {
            double min = Settings.Num("minFreeGb");
            if (Desktop.FreeGb(Settings.VideosDir) < min)
                throw new Exception("moins de " + min.ToString(CultureInfo.InvariantCulture) + " Go libres dans le dossier des vidéos.");
            var o = Obs(true);
            // The screen and the game both use the same StartRecord and StopRecord, so a running
            // screen recording is first closed into a clip.
            StopScreen();
            // Try only logs failures. For example, the "Son du jeu" input does not exist when
            // audioMode is "pc", and that must not stop the recording.
            o.Try("SetInputSettings", J.New("inputName", Capture, "inputSettings", J.New("capture_mode", "window", "window", window)));
            o.Try("SetInputSettings", J.New("inputName", "Son du jeu", "inputSettings", J.New("window", window)));
            o.Try("SetCurrentProgramScene", J.New("sceneName", GameScene));
            // Call throws on refusal, so a failed start lands in the catch and recording stays
            // false.
            o.Call("StartRecord");
            // Adds the time spent connecting and starting, so that event offsets line up with the
            // start of the video.
            lock (Lock) { recording = true; clock = Stopwatch.StartNew(); startGameTime = gameTime + wait.Elapsed.TotalSeconds; }
            Log.Write("Game " + id + " : enregistrement lancé.");
        } catch (Exception e) {
            string m = "Enregistrement impossible : " + Msg(e);
            lock (Lock) error = m;
            Log.Write("Game " + id + " : " + m);
            // The error goes into the stored record, as well as into the in-memory field that
            // Snapshot reports.
            Store(id, J.New("video", J.New("status", "erreur", "error", m)));
        }
    }

    // Événements nouveaux (par EventID) : t dans la vidéo, part du joueur, KDA, multikill, résultat.
    void Update(Dictionary<string, object> data) {
        // Collects only the fields that change, for a merge by Store.
        var ch = new Dictionary<string, object>();
        string id;
        lock (Lock) {
            id = CurrentId;
            int before = events.Count;
            foreach (var e in J.List(J.D(data, "events"), "Events").OfType<Dictionary<string, object>>()) {
                string eid = J.Str(e, "EventID"), name = J.Str(e, "EventName");
                // Events without an EventID are skipped, and repeats fail seen.Add.
                if (eid == null || !seen.Add(eid)) continue;
                // Killer, Acer and Recipient are checked first, then victim, then assisters. So an
                // event where the player is both killer and victim counts as a kill.
                string who = IsMe(J.Str(e, "KillerName")) || IsMe(J.Str(e, "Acer")) || IsMe(J.Str(e, "Recipient")) ? "kill"
                    : IsMe(J.Str(e, "VictimName")) ? "death" : J.List(e, "Assisters").OfType<string>().Any(IsMe) ? "assist" : null;
                var ev = new Dictionary<string, object>(e);
                // t is negative for events that happened before the video started.
                ev["t"] = Math.Round(J.Num(e, "EventTime") - startGameTime, 2); ev["me"] = who;
                events.Add(ev);
                if (name == "ChampionKill") { if (who == "kill") kills++; else if (who == "death") deaths++; else if (who == "assist") assists++; }
                // Keeps the largest KillStreak among the player's own Multikill events.
                if (name == "Multikill" && who == "kill") multi = Math.Max(multi, (int)J.Num(e, "KillStreak"));
                if (name == "GameEnd") {
                    // Only "Win" maps to a victory; any other Result is recorded as a defeat.
                    ch["result"] = J.Str(e, "Result") == "Win" ? "victoire" : "défaite"; ch["resultChecked"] = true;
                    endAt = DateTime.Now;
                }
            }
            // Nothing new means no disk write. A GameEnd event is itself new, so the result always
            // gets stored.
            if (events.Count == before) return;
            // The whole list is written each time, not only the new events.
            ch["events"] = events.ToArray();
            ch["kda"] = J.New("kills", kills, "deaths", deaths, "assists", assists);
            ch["multikill"] = multi;
        }
        // Called outside Lock, so disk I/O never holds up Snapshot.
        Store(id, ch);
    }

    // Écrit des champs dans la fiche telle qu'elle est sur le disque (notes, clips ajoutés entre-temps gardés).
    static void Store(string id, Dictionary<string, object> changes) {
        // Load, modify and save all happen under Games.Lock, so notes or clips added elsewhere
        // survive. If the record is missing, the changes are dropped.
        lock (Games.Lock) {
            var g = Games.Load(id); if (g == null) return;
            foreach (var kv in changes) g[kv.Key] = kv.Value;
            Games.Save(g);
        }
    }

    // Fin de game : StopRecord, vidéo et durée dans la fiche, puis les moments forts.
    void EndGame(string why) {
        string id; bool rec; double secs;
        // A null id returns at once, so a second call, such as the one from Shutdown, does
        // nothing.
        lock (Lock) { id = CurrentId; if (id == null) return; rec = recording; secs = clock.Elapsed.TotalSeconds; }
        var ch = J.New("status", "terminée", "duration", Math.Round(secs, 1));
        if (rec) {
            try {
                // Reconnects without launching OBS. The size is 0 when the path is missing or the
                // file does not exist.
                string path = J.Str(Obs(false).Call("StopRecord"), "outputPath");
                ch["video"] = J.New("status", "ok", "path", path, "size", path != null && File.Exists(path) ? new FileInfo(path).Length : 0);
            } catch (Exception e) { ch["video"] = J.New("status", "erreur", "error", "Arrêt de l'enregistrement impossible : " + Msg(e)); }
        }
        Store(id, ch);
        // The state is cleared only after Store. For other games, the pid is kept for the next
        // OtherGames.Find.
        lock (Lock) { if (J.Str(game, "kind") == "autre") lastPid = pid; game = null; CurrentId = null; recording = false; }
        Log.Write("Game " + id + " : fin (" + why + ").");
        // Runs after the state is cleared; failures are only logged.
        try { Highlights.AfterGame(id); } catch (Exception e) { Log.Write("Moments forts de " + id + " : " + Msg(e)); }
    }

    public void Shutdown() {
        // Waits up to 15 s for the loop to finish its current tick before ending the game from
        // this thread.
        stopping = true;
        if (thread != null) thread.Join(15000);
        try { EndGame("arrêt de Frame"); } catch (Exception e) { Log.Write("Arrêt : " + Msg(e)); }
        try { StopScreen(); } catch (Exception e) { Log.Write("Arrêt de l'écran : " + Msg(e)); }
        // The connection is closed before OBS itself, and only the OBS this class launched is
        // closed. It first gets a window close, then is killed after 10 s.
        ObsReset();
        try {
            if (launched != null && !launched.HasExited) { launched.CloseMainWindow(); if (!launched.WaitForExit(10000)) launched.Kill(); }
        } catch (Exception e) { Log.Write("Fermeture d'OBS : " + Msg(e)); }
    }

    public Dictionary<string, object> Snapshot() {
        // Read once, since the field can be replaced while the snapshot is built.
        var o = obs;
        lock (Lock) return J.New(
            "obs", J.New("connected", o != null && o.Alive, "version", obsVersion, "error", obsError),
            "inGame", InGame, "current", CurrentId, "recording", recording,
            "game", game == null ? null : J.New("id", CurrentId, "kind", J.Str(game, "kind"), "champion", J.Str(game, "champion"), "mode", J.Str(game, "mode")),
            "screen", J.New("on", ScreenOn, "recording", screenClock != null, "keys", Hotkeys.Status()),
            "error", error);
    }

    // ----- OBS -----
    static string ObsUrl() { return "ws://127.0.0.1:" + (ObsEngine.Active ? ObsEngine.Port : (int)Settings.Num("obsPort")) + "/"; }

    static ObsSocket Open() {
        // A manually set password takes precedence over the one read from OBS's config. The
        // override URL is tried first, and the default URL is used if nothing listens there.
        string pw = Settings.ManualObsPassword() ?? ObsSetup.Password();
        ObsSocket o = null;
        if (!string.IsNullOrEmpty(Program.ObsUrlOverride)) o = ObsSocket.Open(Program.ObsUrlOverride, pw);
        return o ?? ObsSocket.Open(ObsUrl(), pw);
    }

    // La connexion en place, ou une nouvelle (OBS lancé au besoin), réglée pour Frame.
    ObsSocket Obs(bool launch) {
        // Returns the live connection, or replaces a dead one. When launch and obsLaunch allow it,
        // starts OBS and retries once a second for up to 40 s while the process runs. The profile,
        // collection, directory, replay length and replay buffer are set with Try, but GetVersion
        // uses Call, so a connection that does not answer fails here.
        lock (ObsLock) {
            var cur = obs;
            if (cur != null && cur.Alive) return cur;
            if (cur != null) cur.Close();
            obs = null;
            try {
                var o = Open();
                if (o == null && launch && Settings.Bool("obsLaunch")) {
                    Launch();
                    for (int i = 0; i < 40 && o == null && !launched.HasExited; i++) { Thread.Sleep(1000); o = Open(); }
                }
                if (o == null) throw new Exception("OBS ne répond pas (" + (Program.ObsUrlOverride ?? ObsUrl()) + ") : lance OBS et active son serveur WebSocket.");
                o.Try("SetCurrentProfile", J.New("profileName", "Riftplay"));
                o.Try("SetCurrentSceneCollection", J.New("sceneCollectionName", "Riftplay"));
                o.Try("SetRecordDirectory", J.New("recordDirectory", Settings.VideosDir));
                o.Try("SetProfileParameter", ReplayLength());
                if (ScreenOn) o.Try("StartReplayBuffer");
                obsVersion = J.Str(o.Call("GetVersion"), "obsVersion");
                // Logged only on recovery, when an earlier error was recorded.
                if (obsError != null) Log.Write("OBS " + obsVersion + " connecté.");
                obsError = null;
                return obs = o;
            } catch (Exception e) {
                // Logs only when the message changes, so the 15-second retry loop does not fill
                // the journal.
                if (Msg(e) != obsError) Log.Write("OBS : " + Msg(e));
                obsError = Msg(e);
                throw;
            }
        }
    }

    /// <summary>
    /// RecRBTime is the same key ObsSetup writes to basic.ini. The value is sent as a string
    /// formatted with the invariant culture.
    /// </summary>
    static Dictionary<string, object> ReplayLength() {
        return J.New("parameterCategory", "SimpleOutput", "parameterName", "RecRBTime",
            "parameterValue", Settings.Num("replaySeconds").ToString(CultureInfo.InvariantCulture));
    }

    void Launch() {
        // Does nothing while the OBS launched earlier is still running.
        if (launched != null && !launched.HasExited) return;
        string exe, args = "--minimize-to-tray --disable-shutdown-check";
        // The bundled engine runs portable with the profile and collection chosen on the command
        // line. An installed OBS only gets the tray and shutdown-check flags.
        if (ObsEngine.Active) {
            if (!ObsEngine.Installed) throw new Exception("moteur pas encore téléchargé (Réglages → Moteur d'enregistrement).");
            ObsEngine.Prepare();
            exe = ObsEngine.Exe;
            args = "--portable --minimize-to-tray --disable-updater --disable-shutdown-check --profile Riftplay --collection Riftplay";
        } else if ((exe = ObsSetup.SystemExe()) == null) throw new Exception("OBS n'est pas installé.");
        Log.Write("Lancement d'OBS : " + exe);
        launched = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
    }

    public Dictionary<string, object> TestObs() {
        // Drops the current connection so the test makes a full new connection, without launching
        // OBS.
        ObsReset();
        try { Obs(false); return J.New("ok", true, "version", obsVersion); }
        catch (Exception e) { return J.New("ok", false, "error", Msg(e)); }
    }

    public void ObsReset() {
        lock (ObsLock) {
            if (obs != null) obs.Close();
            obs = null; obsVersion = null; obsError = null;
        }
    }

    // ----- Écran et dernière minute -----
    public Dictionary<string, object> ScreenToggle() {
        // Refused during a game, because the game recording uses the same StartRecord and
        // StopRecord.
        string err = !ScreenOn ? "L'enregistrement de l'écran est désactivé (Réglages)." : InGame ? "Une game est en cours d'enregistrement." : null;
        if (err == null) try {
            lock (ScreenLock) {
                // A null clock means idle, so start; otherwise stop.
                if (screenClock == null) {
                    var o = Obs(true);
                    o.Try("SetCurrentProgramScene", J.New("sceneName", ScreenScene));
                    o.Call("StartRecord");
                    // Set only after StartRecord succeeded, so a failed start leaves the state
                    // idle.
                    screenClock = Stopwatch.StartNew();
                    Bips.Play(Bips.Start);
                    Log.Write("Écran : enregistrement lancé.");
                    return J.New("ok", true, "recording", true);
                }
                StopScreen();
                Bips.Play(Bips.Stop);
                return J.New("ok", true, "recording", false);
            }
        } catch (Exception e) { err = "Enregistrement de l'écran impossible : " + Msg(e); }
        // Played both for a refusal and for an exception.
        Bips.Play(Bips.No);
        return J.New("ok", false, "error", err);
    }

    // Arrête l'enregistrement de l'écran en cours ; son fichier devient un clip de « Écran ».
    void StopScreen() {
        lock (ScreenLock) {
            if (screenClock == null) return;
            double secs = screenClock.Elapsed.TotalSeconds;
            // Cleared before StopRecord, so if that call throws, the state still reads as stopped
            // and no clip is added.
            screenClock = null;
            string path = J.Str(Obs(false).Call("StopRecord"), "outputPath");
            // t is 0 because the clip is a whole file of its own.
            Games.AddScreenClip(J.New("path", path, "t", 0, "duration", Math.Round(secs, 1),
                "title", "Écran du " + DateTime.Now.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture), "createdAt", Games.Now()));
            Log.Write("Écran : enregistrement arrêté (" + path + ").");
        }
    }

    /// <summary>
    /// For example, 300 s into a game with replaySeconds 60, t is 240; at 30 s in, Math.Max keeps
    /// it at 0.
    /// </summary>
    public Dictionary<string, object> SaveReplay() {
        string err = ScreenOn ? null : "La dernière minute est désactivée (Réglages).";
        if (err == null) try {
            // May launch OBS. Obs starts the replay buffer when the screen feature is on.
            string path = Obs(true).SaveReplay();
            double secs = Settings.Num("replaySeconds");
            var clip = J.New("path", path, "t", 0, "duration", secs, "title", "Dernière minute", "createdAt", Games.Now());
            string id; double into;
            lock (Lock) { id = CurrentId; into = clock.Elapsed.TotalSeconds; }
            if (id != null) { clip["t"] = Math.Round(Math.Max(0, into - secs), 1); Games.AddClip(id, clip); }
            else Games.AddScreenClip(clip);
            Bips.Play(Bips.Saved);
            Log.Write("Dernière minute enregistrée : " + path);
            return J.New("ok", true, "clip", clip);
        } catch (Exception e) { err = "Sauvegarde de la dernière minute impossible : " + Msg(e); }
        Bips.Play(Bips.No);
        return J.New("ok", false, "error", err);
    }

    // Réglages de l'écran changés : replay buffer relancé avec sa nouvelle durée, ou arrêté.
    public void ScreenSettingsChanged() {
        // Runs on its own thread, because Obs(true) may wait up to 40 s for a launched OBS.
        new Thread(() => {
            try {
                if (!ScreenOn) {
                    StopScreen();
                    var o = obs;
                    if (o != null && o.Alive) o.Try("StopReplayBuffer");
                    return;
                }
                var c = Obs(true);
                // The length is set first, then the buffer is stopped and started again with that
                // length.
                c.Try("SetProfileParameter", ReplayLength());
                c.Try("StopReplayBuffer");
                c.Try("StartReplayBuffer");
            } catch (Exception e) { Log.Write("Écran : " + Msg(e)); }
        }) { IsBackground = true, Name = "écran-réglages" }.Start();
    }

    // Client obs-websocket 5 : Hello/Identify (défi SHA-256), requêtes par requestId,
    // événement ReplayBufferSaved (abonnement Outputs).
    sealed class ObsSocket {
        /// <summary>
        /// Lock guards answers, saved and next. Send locks ws separately, so only one send runs at
        /// a time.
        /// </summary>
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly object Lock = new object();
        /// <summary>
        /// Responses by requestId, stored by Read and taken out by Call.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, object>> answers = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Replay paths in the order OBS reported them.
        /// </summary>
        readonly List<string> saved = new List<string>();
        int next;
        volatile bool closed;
        public bool Alive { get { return !closed && ws.State == WebSocketState.Open; } }

        /// <summary>
        /// Base64 of the SHA-256 of the UTF-8 bytes, as the obs-websocket authentication needs.
        /// </summary>
        static string Sha(string s) {
            using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        // null quand rien n'écoute ; une exception quand OBS refuse.
        public static ObsSocket Open(string url, string password) {
            var o = new ObsSocket();
            o.ws.Options.AddSubProtocol("obswebsocket.json");
            // Connect failures and timeouts return null, meaning nothing is listening. Errors
            // after the connection exists are thrown, meaning OBS refused.
            try { if (!o.ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait(5000)) { o.Close(); return null; } }
            catch (Exception) { o.Close(); return null; }
            try {
                // The Hello and Identified messages must both arrive within 8 s in total.
                using (var cts = new CancellationTokenSource(8000)) {
                    var auth = J.D(J.D(o.Receive(cts.Token), "d"), "authentication");
                    // 1 << 6 subscribes to the Outputs event category, which carries
                    // ReplayBufferSaved.
                    var d = J.New("rpcVersion", 1, "eventSubscriptions", 1 << 6);
                    if (auth != null) {
                        if (string.IsNullOrEmpty(password)) throw new Exception("OBS demande un mot de passe : indique-le dans les réglages.");
                        // base64(sha256(base64(sha256(password + salt)) + challenge)).
                        d["authentication"] = Sha(Sha(password + J.Str(auth, "salt")) + J.Str(auth, "challenge"));
                    }
                    o.Send(J.New("op", 1, "d", d));
                    // Op 2 is Identified. Otherwise close code 4009 reports a refused password,
                    // and any other code gives the close description.
                    if (J.Num(o.Receive(cts.Token), "op", -1) != 2)
                        throw new Exception(o.ws.CloseStatus == (WebSocketCloseStatus)4009 ? "mot de passe OBS refusé."
                            : "OBS a refusé la connexion (" + o.ws.CloseStatusDescription + ").");
                }
            } catch { o.Close(); throw; }
            // Started only after the handshake, so its Receive calls never race the handshake's
            // own.
            new Thread(o.Read) { IsBackground = true, Name = "obs-websocket" }.Start();
            return o;
        }

        Dictionary<string, object> Receive(CancellationToken token) {
            // Joins message fragments until EndOfMessage. A close frame gives null, and text that
            // does not parse gives an empty dictionary.
            var buf = new byte[65536]; var all = new MemoryStream();
            WebSocketReceiveResult r;
            do {
                r = ws.ReceiveAsync(new ArraySegment<byte>(buf), token).Result;
                if (r.MessageType == WebSocketMessageType.Close) return null;
                all.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            return J.Obj(Encoding.UTF8.GetString(all.ToArray())) ?? new Dictionary<string, object>();
        }

        void Send(Dictionary<string, object> m) {
            var b = Encoding.UTF8.GetBytes(J.Write(m));
            // Blocks until the send completes.
            lock (ws) ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>
        /// Op 7 responses go into answers and op 5 ReplayBufferSaved events go into saved; PulseAll
        /// wakes waiting callers. When the loop ends, closed is set and waiters are woken so they
        /// fail at once.
        /// </summary>
        void Read() {
            try {
                for (Dictionary<string, object> m; (m = Receive(CancellationToken.None)) != null;) {
                    var d = J.D(m, "d"); double op = J.Num(m, "op");
                    lock (Lock) {
                        // A response without a requestId is stored under the empty key.
                        if (op == 7) answers[J.Str(d, "requestId") ?? ""] = d;
                        else if (op == 5 && J.Str(d, "eventType") == "ReplayBufferSaved") saved.Add(J.Str(J.D(d, "eventData"), "savedReplayPath"));
                        Monitor.PulseAll(Lock);
                    }
                }
            } catch (Exception e) { if (!closed) Log.Write("OBS : connexion perdue (" + Msg(e) + ")."); }
            lock (Lock) { closed = true; Monitor.PulseAll(Lock); }
        }

        // Attend sous le verrou que la condition soit vraie ; false à la fermeture ou au délai.
        bool WaitFor(Func<bool> ok, int ms) {
            // Must be called with Lock held, since Monitor.Wait releases and retakes it. The
            // deadline is fixed once, so wakeups do not extend it.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!ok()) {
                var left = end - DateTime.UtcNow;
                if (closed || left <= TimeSpan.Zero) return false;
                Monitor.Wait(Lock, left);
            }
            return true;
        }

        public Dictionary<string, object> Call(string type, Dictionary<string, object> data = null) {
            string id; Dictionary<string, object> a = null;
            // Ids come from an increasing counter under Lock, so concurrent calls never share one.
            lock (Lock) id = (++next).ToString(CultureInfo.InvariantCulture);
            var d = J.New("requestType", type, "requestId", id);
            if (data != null) d["requestData"] = data;
            Send(J.New("op", 6, "d", d));
            lock (Lock) {
                // The condition is checked before waiting, so a response that arrived already is
                // not missed.
                if (!WaitFor(() => answers.TryGetValue(id, out a), 30000))
                    throw new Exception(closed ? "connexion à OBS perdue." : "OBS ne répond pas à " + type + ".");
                answers.Remove(id);
            }
            var st = J.D(a, "requestStatus");
            if (!J.Bool(st, "result"))
                throw new Exception("OBS refuse " + type + " (code " + J.Num(st, "code") + (J.Str(st, "comment") != null ? " : " + J.Str(st, "comment") : "") + ").");
            // requestStatus.result false becomes an exception with its code and comment. A missing
            // responseData gives an empty dictionary.
            return J.D(a, "responseData") ?? new Dictionary<string, object>();
        }

        public void Try(string type, Dictionary<string, object> data = null) {
            // For steps whose failure should not stop the caller; the error is only logged.
            try { Call(type, data); } catch (Exception e) { Log.Write(Msg(e)); }
        }

        // SaveReplayBuffer, puis le chemin donné par l'événement ReplayBufferSaved.
        public string SaveReplay() {
            // Counts the known paths first, so an event that arrived earlier is not taken for this
            // save.
            int before; lock (Lock) before = saved.Count;
            Call("SaveReplayBuffer");
            lock (Lock) {
                if (!WaitFor(() => saved.Count > before, 30000)) throw new Exception("OBS n'a pas confirmé la sauvegarde.");
                return saved[saved.Count - 1];
            }
        }

        public void Close() {
            // closed is set first, so Read's catch does not log the abort as a lost connection.
            closed = true;
            try { ws.Abort(); ws.Dispose(); } catch { }
        }
    }
}
