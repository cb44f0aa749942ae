/*
 * Drives the recorder end to end over the app's HTTP API. Each test starts an App with stubs: true
 * and feeds it a scripted game through Stub.Game, then waits on /api/etat until the expected state
 * appears. It then checks the saved game JSON, the video and clip files and the OBS files the app
 * writes. Scenario rescales the sample game so a whole match fits in seconds, and Start applies
 * the settings every test relies on before anything else runs. The tests depend on timing: fixed
 * sleeps and App.Wait limits bound how long detection, recording, buffering and the end of a game
 * may take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Enregistreur (games League, écran, dernière minute, OBS) et ObsSetup, contre les stand-ins de stubs/.
public class RecorderTests
{
    // La game d'exemple de stubs/partie.json, ramenée à `seconds` (temps des événements à l'échelle).
    internal static Dictionary<string, object> Scenario(double seconds, string mode = "CLASSIC")
    {
        var s = (Dictionary<string, object>)App.Json.DeserializeObject(File.ReadAllText(Path.Combine(App.Root, "stubs", "partie.json")));
        // k is the ratio between the wanted length and the file's own duree. For example, with a
        // duree of 1200 and seconds of 20, k is 1/60, so an event at 600 moves to 10.
        double k = seconds / Convert.ToDouble(s["duree"]);
        s["duree"] = seconds;
        // The casts require Events to be an array of JSON objects; any other shape throws
        // InvalidCastException before the game is sent.
        foreach (Dictionary<string, object> e in (object[])((Dictionary<string, object>)s["events"])["Events"])
            e["EventTime"] = Convert.ToDouble(e["EventTime"]) * k;
        ((Dictionary<string, object>)s["gameData"])["gameMode"] = mode;
        // Returns the parsed dictionary itself, now rescaled. The mode parameter overwrites
        // gameData.gameMode so ignored-mode cases can reuse the same file.
        return s;
    }

    /// <summary>
    /// Sets the free-space minimum to 0 and stopDelay to 1, and passes featScreen through. The 200
    /// assertion makes a rejected settings call fail the test before any recording starts.
    /// </summary>
    static App Start(bool featScreen = false)
    {
        var app = new App(null, stubs: true);
        Assert.Equal(200, app.Post("/api/reglages", new { minFreeGb = 0, stopDelay = 1, featScreen }).Item1);
        return app;
    }

    /// <summary>
    /// Throws KeyNotFoundException if k is absent, which turns a missing field into a test failure.
    /// </summary>
    static Dictionary<string, object> D(object o, string k) { return (Dictionary<string, object>)((Dictionary<string, object>)o)[k]; }
    static bool InGame(App app) { return (bool)app.GetJson("/api/etat")["inGame"]; }

    [Fact]
    public void RecordsALeagueGameByItselfButNotAnIgnoredMode()
    {
        using (var app = Start())
        {
            // A game in an ignored mode must not start a recording: three seconds after it begins,
            // inGame is still false.
            Stub.Game(Scenario(20, "PRACTICETOOL"));
            Thread.Sleep(3000);
            Assert.False(InGame(app));

            Stub.Game(Scenario(16));
            // App.Wait returns the last state it read, so recording and the champion can be
            // checked on the same snapshot that showed inGame.
            var state = App.Wait(() => app.GetJson("/api/etat"), s => (bool)s["inGame"], 15);
            Assert.True((bool)state["recording"]);
            Assert.Equal("Ahri", D(state, "game")["champion"]);
            // Asserting False on the returned value means inGame went back to false within the
            // 40-unit limit.
            Assert.False(App.Wait(() => InGame(app), g => !g, 40));

            var list = (object[])App.Json.DeserializeObject(app.Get("/api/parties").Item2);
            // Single also proves that the ignored-mode game left no entry in the list.
            var id = (string)((Dictionary<string, object>)list.Single())["id"];
            var g = app.GetJson("/api/partie/" + id);
            Assert.Equal("lol", g["kind"]); Assert.Equal("Ahri", g["champion"]); Assert.Equal("Ahri", g["championKey"]);
            Assert.Equal("CLASSIC", g["mode"]); Assert.Equal("terminée", g["status"]);
            Assert.Equal("victoire", g["result"]); Assert.True((bool)g["resultChecked"]);
            Assert.Equal(2, g["multikill"]);
            Assert.Equal(new object[] { 2, 1, 1 }, new[] { "kills", "deaths", "assists" }.Select(k => D(g, "kda")[k]).ToArray());
            var events = ((object[])g["events"]).Cast<Dictionary<string, object>>().ToList();
            // The order of `me` values follows the order of the scenario's events, each one
            // classified relative to the player.
            Assert.Equal(new object[] { null, "kill", "kill", "kill", "assist", "death", "assist", null }, events.Select(e => e["me"]).ToArray());
            // t = EventTime moins le gameTime où la vidéo a commencé : le même écart pour tous.
            var gaps = events.Select(e => Convert.ToDouble(e["EventTime"]) - Convert.ToDouble(e["t"])).ToList();
            // A spread under 0.02 between the largest and smallest gap shows every event was
            // shifted by one common offset. The first gap, at most 3, bounds how late the video
            // started.
            Assert.InRange(gaps.Max() - gaps.Min(), 0, 0.02);
            Assert.InRange(gaps[0], 0, 3);

            var video = D(g, "video");
            Assert.Equal("ok", video["status"]);
            double duration = Convert.ToDouble(g["duration"]);
            // The scenario lasts 16, and the range up to 22 leaves room for detection delay and
            // the 1-second stopDelay set in Start.
            Assert.InRange(duration, 15, 22);
            // The file's measured length may differ from the recorded duration by at most 1.5
            // either way.
            Assert.InRange(App.Duration((string)video["path"]), duration - 1.5, duration + 1.5);
            var bytes = app.Raw("GET", "/video/" + id, null, null, null);
            Assert.Equal(200, bytes.Item1);
            // The whole-file download must match the size field stored in the game record.
            Assert.Equal(Convert.ToInt64(video["size"]), bytes.Item2.LongLength);
        }
    }

    [Fact]
    public void ScreenRecordingLastMinuteAndQuitDuringAGame()
    {
        using (var app = Start())
        {
            // Start left featScreen false, so both screen routes must refuse with an error saying
            // the feature is off.
            foreach (var route in new[] { "/api/ecran/rec", "/api/ecran/replay" })
            {
                var refused = app.PostJson(route, null);
                Assert.False((bool)refused["ok"]);
                Assert.Contains("désactivé", (string)refused["error"]);
            }

            app.Post("/api/reglages", new { featScreen = true });
            // The rec route toggles: this first call starts a recording and the call at 122 stops
            // it.
            Assert.True((bool)app.PostJson("/api/ecran/rec", null)["recording"]);
            Assert.True((bool)D(app.GetJson("/api/etat"), "screen")["recording"]);
            Thread.Sleep(2500);
            Assert.False((bool)app.PostJson("/api/ecran/rec", null)["recording"]);
            string screen = "/api/partie/0000-00-00_00-00-00";
            var clip = (Dictionary<string, object>)((object[])app.GetJson(screen)["clips"])[0];
            // About 2.5 seconds of capture, allowing for start and stop latency, gives a clip of 2
            // to 5.
            Assert.InRange(App.Duration((string)clip["path"]), 2, 5);
            Assert.Equal(200, app.Get("/clip/0000-00-00_00-00-00/0").Item1);

            // Durée gardée changée : replay buffer relancé, le replay suivant repart de zéro.
            Thread.Sleep(3000);
            // Changing replaySeconds restarts the replay buffer. After only one more second, the
            // saved clip reports 30 as its duration but actually holds under 3 seconds.
            app.Post("/api/reglages", new { replaySeconds = 30 });
            Thread.Sleep(1000);
            var saved = app.PostJson("/api/ecran/replay", null);
            Assert.True((bool)saved["ok"]);
            Assert.Equal(30, D(saved, "clip")["duration"]);
            Assert.InRange(App.Duration((string)D(saved, "clip")["path"]), 0.4, 2.9);
            // Two clips now: the one from the manual recording and the one from the replay.
            Assert.Equal(2, ((object[])app.GetJson(screen)["clips"]).Length);

            Stub.Game(Scenario(60));
            Assert.True(App.Wait(() => InGame(app), g => g, 15));
            // During a game, manual screen recording is refused with an error that mentions the
            // game, but a replay is still accepted.
            Assert.Contains("game", (string)app.PostJson("/api/ecran/rec", null)["error"]);
            Thread.Sleep(2000);
            Assert.True((bool)app.PostJson("/api/ecran/replay", null)["ok"]);
            string id = (string)app.GetJson("/api/etat")["current"];
            // The replay taken mid-game is attached to the current game, not to the screen entry.
            Assert.Single((object[])app.GetJson("/api/partie/" + id)["clips"]);

            // Quitting during the game must still close the record properly, which the file read
            // below confirms.
            Assert.True(app.Quit());
            // Scenario(0) ends the scripted game on the stub side.
            Stub.Game(Scenario(0));   // la game du faux client s'arrête aussi
            // The app has exited, so the game is read straight from parties/<id>.json in the data
            // directory.
            var g = (Dictionary<string, object>)App.Json.DeserializeObject(File.ReadAllText(Path.Combine(app.Data, "parties", id + ".json")));
            Assert.Equal("terminée", g["status"]);
            Assert.Equal("ok", D(g, "video")["status"]);
            Assert.True(File.Exists((string)D(g, "video")["path"]));
            Assert.Single((object[])g["clips"]);
        }
    }

    [Fact]
    public void ObsPasswordTestConfigureAndEngineChange()
    {
        using (var app = Start())
        {
            // No password is sent here: the app uses the one from its --obs-config argument.
            var ok = app.PostJson("/api/obs/tester", null);   // mot de passe tiré de --obs-config
            Assert.True((bool)ok["ok"]); Assert.Equal("31.0.0", ok["version"]);
            // A wrong password must fail with a readable message; the correct one then connects.
            var wrong = app.PostJson("/api/obs/motdepasse", new { password = "faux" });
            Assert.False((bool)wrong["ok"]);
            Assert.Contains("mot de passe OBS refusé", (string)wrong["error"]);
            Assert.True((bool)app.PostJson("/api/obs/motdepasse", new { password = "secret-test" })["ok"]);
            Assert.True((bool)D(app.GetJson("/api/etat"), "obs")["connected"]);

            // Configuring writes an OBS profile under _local/obs in the data directory. The checks
            // below read its basic.ini for a 60-second replay buffer and a recording path in the
            // app's videos folder.
            var conf = app.PostJson("/api/obs/configurer", null);
            Assert.True((bool)conf["ok"], (string)conf["message"]);
            string obs = Path.Combine(app.Data, "_local", "obs");
            string ini = File.ReadAllText(Directory.GetFiles(obs, "basic.ini", SearchOption.AllDirectories).Single());
            Assert.Contains("RecRBTime=60", ini); Assert.Contains("FilePath=" + Path.Combine(app.Data, "videos"), ini);
            var scenes = App.Json.DeserializeObject(File.ReadAllText(Directory.GetFiles(obs, "Riftplay.json", SearchOption.AllDirectories).Single()));
            // Keeps only sources whose id is "scene" and maps each scene name to its item names
            // joined by commas, so each scene's order can be compared as one string.
            var items = ((object[])((Dictionary<string, object>)scenes)["sources"]).Cast<Dictionary<string, object>>().Where(x => (string)x["id"] == "scene")
                .ToDictionary(x => (string)x["name"], x => string.Join(",", ((object[])D(x, "settings")["items"]).Select(i => ((Dictionary<string, object>)i)["name"])));
            Assert.Equal("Capture du jeu,Son du jeu,Micro", items["Jeu"]); Assert.Equal("Capture de l'écran,Son du PC,Micro", items["Écran"]);
            Assert.Contains("SceneCollection=Riftplay", File.ReadAllText(Directory.GetFiles(obs, "global.ini", SearchOption.AllDirectories).Single()));

            // Switching obsMode drops the current OBS connection.
            app.Post("/api/reglages", new { obsMode = "installe" });
            Assert.False((bool)D(app.GetJson("/api/etat"), "obs")["connected"]);
        }
    }

    [Fact]
    public void OtherGamesHotkeysAndNoObs()
    {
        using (var app = new App(null, false, "--obs-url=ws://127.0.0.1:9/"))
        {
            // The OBS URL points where nothing answers, so testing reports that OBS does not
            // respond.
            Assert.Contains("ne répond pas", (string)app.PostJson("/api/obs/tester", null)["error"]);

            // gamesOff disables a known game by its id, and gamesCustom adds one by executable
            // name.
            app.Post("/api/reglages", new { featGames = true, gamesOff = new[] { "cs2" }, gamesCustom = new[] { new { exe = "monjeu", name = "Mon jeu" } } });
            var games = app.GetJson("/api/jeux");
            var known = ((object[])games["known"]).Cast<Dictionary<string, object>>().ToDictionary(k => (string)k["name"], k => (bool)k["on"]);
            Assert.False(known["Counter-Strike 2"]); Assert.True(known["Valorant"]);
            Assert.Equal("Mon jeu", ((Dictionary<string, object>)((object[])games["custom"]).Single())["name"]);
            // Icône d'un jeu dont le nom a une espace : demandée avec %20, comme la page.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47 };
            Directory.CreateDirectory(Path.Combine(app.Data, "_local", "jeux"));
            File.WriteAllBytes(Path.Combine(app.Data, "_local", "jeux", "Mon jeu.png"), png);
            // The space in the game name is sent as %20, and the route must decode it to find the
            // PNG file written above.
            var icon = app.Raw("GET", "/api/jeux/icone/Mon%20jeu", null, null, null);
            Assert.Equal(200, icon.Item1); Assert.Equal(png, icon.Item2);

            app.Post("/api/reglages", new { featScreen = true });
            // Toggling pause on and then off must keep the default keys shown in the state.
            Assert.True((bool)app.PostJson("/api/ecran/touches", new { pause = true })["ok"]);
            Assert.True((bool)app.PostJson("/api/ecran/touches", new { pause = false })["ok"]);
            var keys = D(D(app.GetJson("/api/etat"), "screen"), "keys");
            Assert.Equal("F8", D(keys, "rec")["key"]); Assert.Equal("Fin", D(keys, "replay")["label"]);
            // The hotkey change is also written to the journal file.
            Assert.Contains("Touches", File.ReadAllText(Path.Combine(app.Data, "_local", "journal.txt")));
        }
    }
}
