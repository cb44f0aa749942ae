/*
 * Tests clip cutting, clip deletion, cleanup of leftover .part files and highlight detection by
 * running Frame on data folders prepared with real short videos and a shell wrapper for ffmpeg.
 * NewGame builds such a folder with one game record, Job polls a clip job until its state leaves
 * "en cours", and Fetch downloads clip n over HTTP to a file that ffprobe can measure. EditTests
 * reuses these helpers and Id.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Clips (ffmpeg, découpe, suppression, .part) et moments forts, par les routes de Frame.
public class ClipTests
{
    public const string Id = "2024-05-01_20-00-00";
    /// <summary>
    /// Casts for the deserializer's output: objects come back as string-keyed dictionaries, and
    /// arrays as object arrays.
    /// </summary>
    static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }
    static object[] A(object o) { return (object[])o; }

    // Une game dont la vidéo (mp4 réel) dure 'seconds' ; ffmpeg de Debian installé.
    public static string NewGame(double seconds, params object[] more)
    {
        string data = App.NewDir();
        App.InstallFfmpeg(data);
        var g = new Dictionary<string, object> { { "id", Id }, { "champion", "Ahri" }, { "duration", seconds }, { "clips", new object[0] },
            { "video", new Dictionary<string, object> { { "status", "ok" }, { "path", App.MakeVideo(Path.Combine(data, "videos", "game.mp4"), seconds) } } } };
        // more holds key/value pairs that overwrite or add fields, e.g. ("players", p, "events",
        // e); a trailing odd element is ignored.
        for (int i = 0; i + 1 < more.Length; i += 2) g[(string)more[i]] = more[i + 1];
        App.WriteGame(data, g);
        return data;
    }

    // Attend la fin d'une tâche de /api/clip/etat.
    public static Dictionary<string, object> Job(App app, Dictionary<string, object> started)
    {
        // The failure message shows the whole response when no job id came back.
        Assert.True(started.ContainsKey("job"), App.Json.Serialize(started));
        return App.Wait(() => app.GetJson("/api/clip/etat?job=" + started["job"]), s => (string)s["state"] != "en cours");
    }

    // Télécharge le clip n par /clip/ID/N dans un fichier.
    public static string Fetch(App app, int n)
    {
        var r = app.Raw("GET", "/clip/" + Id + "/" + n, null, null, null);
        Assert.Equal(200, r.Item1);
        // Saved into the data folder as clipN.mp4, so each test's files stay together.
        string f = Path.Combine(app.Data, "clip" + n + ".mp4");
        File.WriteAllBytes(f, r.Item2);
        return f;
    }

    [Fact]
    public void FfmpegDownloadEndsInFrenchErrorHere()
    {
        using (var app = new App())
        {
            var s = app.GetJson("/api/ffmpeg");
            Assert.False((bool)s["installed"]); Assert.Equal("idle", s["state"]);
            Assert.Equal(200, app.Post("/api/ffmpeg/telecharger", null).Item1);
            // ffmpeg is not installed in a fresh folder, and the download cannot succeed here, so
            // the state is expected to end in "erreur".
            s = App.Wait(() => app.GetJson("/api/ffmpeg"), x => (string)x["state"] == "erreur");
            Assert.StartsWith("Téléchargement de ffmpeg impossible", (string)s["error"]);
            Assert.False((bool)s["installed"]);
        }
    }

    [Fact]
    public void ClipIsCutAddedAndPlays()
    {
        using (var app = new App(NewGame(8)))
        {
            Assert.True((bool)app.GetJson("/api/ffmpeg")["installed"]);
            // Cutting from 2 s to 5 s of the 8 s video gives clip 0 with t 2 and duration 3;
            // numbers deserialize as int, so the asserts compare ints.
            var s = Job(app, app.PostJson("/api/clip", new { id = Id, start = 2, end = 5, title = "Mon clip" }));
            Assert.Equal("ok", s["state"]); Assert.Equal(0, s["clip"]); Assert.Equal(Id, s["game"]);
            var clip = D(A(app.GetJson("/api/partie/" + Id)["clips"])[0]);
            Assert.Equal("Mon clip", clip["title"]); Assert.Equal(2, clip["t"]); Assert.Equal(3, clip["duration"]);
            // The 2.8–3.3 s range allows for encoder rounding around the 3 s cut.
            Assert.InRange(App.Duration(Fetch(app, 0)), 2.8, 3.3);
        }
    }

    [Fact]
    public void ClipRefusals()
    {
        string data = NewGame(1);
        // A second game whose video is marked deleted, with no path, so clipping it must fail.
        App.WriteGame(data, new Dictionary<string, object> { { "id", "2024-05-02_20-00-00" }, { "video", new Dictionary<string, object> { { "status", "supprimée" } } } });
        using (var app = new App(data))
        {
            var cases = new[] {
                new object[] { new { id = "2020-01-01_00-00-00", start = 0, end = 1 }, "Game introuvable." },
                new object[] { new { id = "2024-05-02_20-00-00", start = 0, end = 1 }, "La vidéo de cette game est introuvable." },
                new object[] { new { id = Id, start = 1, end = 1 }, "Début et fin du clip invalides : la fin doit venir après le début." } };
            foreach (var c in cases)
            {
                var r = app.Post("/api/clip", c[0]);
                Assert.Equal(400, r.Item1); Assert.Equal(c[1], App.Parse(r)["error"]);
            }
            // The wrapper is removed after startup, so the ffmpeg check must happen on each
            // request.
            File.Delete(Path.Combine(data, "_local", "ffmpeg", "ffmpeg.exe"));
            Assert.Equal("ffmpeg n'est pas encore téléchargé.", app.PostJson("/api/clip", new { id = Id, start = 0, end = 1 })["error"]);
        }
    }

    [Fact]
    public void DeletedClipGoesAndMomentsAreRenumbered()
    {
        string data = App.NewDir(), f0 = Path.Combine(data, "a.mp4"), f1 = Path.Combine(data, "b.mp4");
        // The clip files hold dummy text, since only their existence is checked.
        File.WriteAllText(f0, "x"); File.WriteAllText(f1, "y");
        App.WriteGame(data, new Dictionary<string, object> { { "id", Id },
            { "clips", new[] { new { path = f0 }, new { path = f1 } } },
            { "highlights", new { items = new[] { new { t = 1, clip = 0 }, new { t = 9, clip = 1 } } } } });
        using (var app = new App(data))
        {
            Assert.True((bool)app.PostJson("/api/clip/supprimer", new { id = Id, n = 0 })["ok"]);
            var g = app.GetJson("/api/partie/" + Id);
            Assert.False(File.Exists(f0));
            Assert.Equal(f1, D(A(g["clips"]).Single())["path"]);
            var items = A(D(g["highlights"])["items"]).Select(D).ToArray();
            // Deleting clip 0 removes its file and shifts clip 1 to index 0; the highlight
            // pointing at 0 loses its clip key and the one pointing at 1 now points at 0.
            Assert.False(items[0].ContainsKey("clip")); Assert.Equal(0, items[1]["clip"]);
        }
    }

    [Fact]
    public void LeftoverPartIsRemovedAtStart()
    {
        string data = App.NewDir(), part = Path.Combine(data, "videos", "Clips", "x.mp4.part");
        Directory.CreateDirectory(Path.GetDirectoryName(part)); File.WriteAllText(part, "");
        // Starting Frame alone must remove the .part file under videos/Clips.
        using (var app = new App(data)) Assert.False(File.Exists(part));
    }

    static object Ev(string name, double t, params object[] kv)
    {
        var e = new Dictionary<string, object> { { "EventName", name }, { "t", t } };
        for (int i = 0; i + 1 < kv.Length; i += 2) e[(string)kv[i]] = kv[i + 1];
        return e;
    }

    static int[] Size(string file)
    {
        var p = Process.Start(new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"" + file + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true });
        string s = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        // Returns [width, height] of the first video stream, parsed from ffprobe's "W,H" line.
        return s.Trim().Split(',').Select(int.Parse).ToArray();
    }

    [Fact]
    public void MomentsAreDetectedAndCutInTheirFormat()
    {
        var players = new[] { new { name = "Moi#EUW", champion = "Ahri", team = "ORDER", me = true }, new { name = "Lui#EUW", champion = "Zed", team = "CHAOS", me = false } };
        var events = new[] { Ev("ChampionKill", 1, "KillerName", "Moi", "VictimName", "Lui", "me", "kill"),
            Ev("ChampionKill", 20, "KillerName", "Moi", "VictimName", "A", "me", "kill"), Ev("ChampionKill", 21, "KillerName", "Moi", "VictimName", "B", "me", "kill"),
            Ev("Multikill", 21, "KillerName", "Moi", "KillStreak", 2), Ev("ChampionKill", 30, "KillerName", "Lui", "VictimName", "Moi", "me", "death"),
            Ev("DragonKill", 31, "KillerName", "Lui", "Stolen", "False"), Ev("BaronKill", 40, "KillerName", "Moi", "Stolen", "True") };
        // Only the baron, the double kill and the first kill are expected as moments; the death
        // and the non-stolen dragon are not.
        using (var app = new App(NewGame(44, "players", players, "events", events)))
        {
            Assert.Equal(404, app.Post("/api/moments/detecter", new { id = "2020-01-01_00-00-00" }).Item1);
            var items = A(app.PostJson("/api/moments/detecter", new { id = Id })["items"]).Select(D).ToArray();
            Assert.Equal(new object[] { "Baron volé", "Double kill", "Kill" }, items.Select(i => i["label"]));
            Assert.Equal(new object[] { 30, 10, 0 }, items.Select(i => i["t"]));
            // In the 44 s video, the baron at 40 s maps to 30–44, the kills at 20–21 s to 10–26,
            // and the kill at 1 s to 0–6.
            Assert.Equal(new object[] { 44, 26, 6 }, items.Select(i => i["end"]));
            for (int i = 0; i < 2; i++)
            {
                // The second pass switches the format setting to "169" before cutting; the first
                // pass, with default settings, must give a portrait clip.
                if (i == 1) app.PostJson("/api/reglages", new { highlightsFormat = "169" });
                app.PostJson("/api/moments/clip", new { id = Id, i });
                var busy = app.GetJson("/api/moments/etat?id=" + Id);
                // Read right after the request, so the cut must still be running: busy lists the
                // index i.
                Assert.Equal(new object[] { i }, busy["busy"]); Assert.Equal("découpage", busy["state"]);
                App.Wait(() => app.GetJson("/api/moments/etat?id=" + Id), s => (string)s["state"] == "idle");
                var item = D(A(D(app.GetJson("/api/partie/" + Id)["highlights"])["items"])[i]);
                Assert.Equal(i, item["clip"]);
                int[] size = Size(Fetch(app, i));
                Assert.True(i == 0 ? size[0] < size[1] : size[0] > size[1], string.Join("x", size));
            }
        }
    }

    // Après une game enregistrée (stand-ins), --moments-forts coupe les meilleurs moments, puis le montage.
    [Fact]
    public void AfterAGameTheBestMomentsAndAMontageAreCut()
    {
        string data = App.NewDir();
        App.InstallFfmpeg(data);
        using (var app = new App(data, true, "--moments-forts"))
        {
            Assert.Equal(200, app.Post("/api/reglages", new { minFreeGb = 0, stopDelay = 1, highlightsCount = 2, highlightsMontage = true }).Item1);
            var scenario = RecorderTests.Scenario(30);   // le double kill déplacé à la fin : deux moments distincts
            // Events with EventID 2 or 3 are moved to 27 s, so the double kill becomes a moment
            // separate from the others.
            foreach (var e in A(D(scenario["events"])["Events"]).Select(D).Where(e => (int)e["EventID"] == 2 || (int)e["EventID"] == 3)) e["EventTime"] = 27.0;
            Stub.Game(scenario);
            Assert.True(App.Wait(() => (bool)app.GetJson("/api/etat")["inGame"], g => g, 15));
            string id = (string)app.GetJson("/api/etat")["current"];
            // Waits up to 90 s for three clips: the two best moments plus the montage.
            var g = App.Wait(() => app.GetJson("/api/partie/" + id), x => A(x["clips"]).Length == 3, 90);
            var clips = A(g["clips"]).Select(D).ToList();
            Assert.Equal(3, clips.Count);
            var items = A(D(g["highlights"])["items"]).Select(D).Take(2).ToList();
            Assert.Equal(new object[] { 0, 1 }, items.Select(it => it["clip"]).OrderBy(c => c).ToArray());
            double sum = clips.Take(2).Sum(c => App.Duration((string)c["path"]));
            // The montage must last within 1 s of the two moment clips added together.
            Assert.InRange(App.Duration((string)clips[2]["path"]), sum - 1, sum + 1);
        }
    }
}
