/*
 * Covers startup, settings, game records, video serving, cleanup and normal mode. Most tests
 * prepare a fresh data directory first: Game builds a minimal record, App.WriteGame stores it, and
 * App.MakeVideo creates the file it points to. The app is then started on that directory, and only
 * HTTP responses and files on disk are checked. The settings test restarts on the same directory
 * to prove changes persist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

// Démarrage, réglages, games et vidéo, nettoyage, mode normal.
public class StartTests
{
    /// <summary>
    /// Shared id; each test uses its own new directory, so records never collide.
    /// </summary>
    const string Id = "2026-11-02_21-30-00";

    /// <summary>
    /// startedAt is now minus daysAgo, with its UTC offset, so cleanup can judge a record's age.
    /// star marks a record that cleanup must spare.
    /// </summary>
    static Dictionary<string, object> Game(string id, string video, bool star = false, int daysAgo = 0)
    {
        return new Dictionary<string, object> {
            { "id", id }, { "kind", "lol" }, { "champion", "Ahri" }, { "mode", "CLASSIC" }, { "status", "terminée" },
            { "startedAt", DateTimeOffset.Now.AddDays(-daysAgo).ToString("yyyy-MM-dd'T'HH:mm:sszzz") },
            { "video", new Dictionary<string, object> { { "status", "ok" }, { "path", video } } },
            { "events", new object[0] }, { "clips", new object[0] }, { "star", star }, { "note", "" } };
    }

    [Fact]
    public void StartsAnswersPingAndQuits()
    {
        using (var app = new App())
        {
            Assert.Equal("Riftplay", app.Get("/api/ping").Item2);
            Assert.True(app.Quit());
        }
    }

    [Fact]
    public void SettingsChangeIsKeptAndWrongValuesRefused()
    {
        string data = App.NewDir();
        using (var app = new App(data))
        {
            // fps defaults to 120. 61 is rejected with 400 and an error naming the field, and an
            // unknown key is rejected with its name.
            Assert.Equal(120, app.GetJson("/api/reglages")["fps"]);
            var r = app.Post("/api/reglages", new { fps = 61 });
            Assert.Equal(400, r.Item1);
            Assert.Contains("Images par seconde", App.Parse(r)["error"] as string);
            r = app.Post("/api/reglages", new { inconnu = 1 });
            Assert.Equal(400, r.Item1);
            Assert.Equal("Réglage inconnu : inconnu", App.Parse(r)["error"]);
            Assert.Equal(60, app.PostJson("/api/reglages", new { fps = 60 })["fps"]);
            Assert.Equal(4455, app.PostJson("/api/reglages", new { obsPort = 4455 })["obsPort"]);
            Assert.True(app.Quit());
        }
        // A second App on the same directory reads back the saved 60.
        using (var app = new App(data)) Assert.Equal(60, app.GetJson("/api/reglages")["fps"]);
    }

    [Fact]
    public void GamesAreListedPatchedAndDeleted()
    {
        string data = App.NewDir();
        string video = App.MakeVideo(Path.Combine(data, "videos", "partie.mp4"), 1);
        App.WriteGame(data, Game(Id, video));
        using (var app = new App(data))
        {
            var list = App.Json.Deserialize<object[]>(app.Get("/api/parties").Item2);
            Assert.Equal(Id, ((Dictionary<string, object>)list.Single())["id"]);
            Assert.Equal("Ahri", app.GetJson("/api/partie/" + Id)["champion"]);
            // One POST changes several fields at once: the star, the note, per-champion notes and
            // custom markers. The response is the updated record.
            var g = app.PostJson("/api/partie/" + Id, new { star = true, note = "bien joué", notes = new { Garen = "agressif" },
                custom = new[] { new { id = "m1", t = 12.5, text = "ward" } } });
            Assert.Equal(true, g["star"]);
            Assert.Equal("bien joué", app.GetJson("/api/partie/" + Id)["note"]);
            Assert.Equal("agressif", ((Dictionary<string, object>)g["notes"])["Garen"]);
            Assert.Equal("ward", ((Dictionary<string, object>)((object[])g["custom"])[0])["text"]);

            // Mode "video" deletes only the file and marks the video removed. Mode "tout" deletes
            // the record, after which it returns 404, and a second delete returns 409.
            Assert.Equal(200, app.Post("/api/partie/" + Id + "/supprimer", new { mode = "video" }).Item1);
            Assert.False(File.Exists(video));
            Assert.Equal("supprimée", ((Dictionary<string, object>)app.GetJson("/api/partie/" + Id)["video"])["status"]);
            Assert.Equal(200, app.Post("/api/partie/" + Id + "/supprimer", new { mode = "tout" }).Item1);
            Assert.Equal(404, app.Get("/api/partie/" + Id).Item1);
            Assert.Equal(409, app.Post("/api/partie/" + Id + "/supprimer", new { mode = "tout" }).Item1);
        }
    }

    [Fact]
    public void VideoIsStreamedWithRanges()
    {
        string data = App.NewDir();
        string video = App.MakeVideo(Path.Combine(data, "videos", "partie.mp4"), 1);
        App.WriteGame(data, Game(Id, video));
        byte[] bytes = File.ReadAllBytes(video);
        using (var app = new App(data))
        {
            var all = app.Raw("GET", "/video/" + Id, null, null, null);
            Assert.Equal(200, all.Item1);
            Assert.Equal(bytes, all.Item2);
            // The byte range 100-199 is inclusive, so the 206 response holds exactly 100 bytes. A
            // range starting at the file length returns 416.
            var part = app.Raw("GET", "/video/" + Id, null, null, "bytes=100-199");
            Assert.Equal(206, part.Item1);
            Assert.Equal(bytes.Skip(100).Take(100).ToArray(), part.Item2);
            Assert.Equal(416, app.Get("/video/" + Id, "bytes=" + bytes.Length + "-").Item1);
        }
    }

    [Fact]
    public void CleanupRemovesOldVideosButKeepsStarredOnes()
    {
        string data = App.NewDir();
        string old = App.MakeVideo(Path.Combine(data, "videos", "vieille.mp4"), 1);
        string kept = App.MakeVideo(Path.Combine(data, "videos", "etoile.mp4"), 1);
        // Both records are 40 days old: the unstarred one must be cleaned, and the starred one
        // kept with its file.
        App.WriteGame(data, Game("2026-10-01_20-00-00", old, daysAgo: 40));
        App.WriteGame(data, Game("2026-10-02_20-00-00", kept, star: true, daysAgo: 40));
        using (var app = new App(data))
        {
            Func<string, string> status = id => (string)((Dictionary<string, object>)app.GetJson("/api/partie/" + id)["video"])["status"];
            Assert.Equal("nettoyée", App.Wait(() => status("2026-10-01_20-00-00"), s => s == "nettoyée", 40));
            Assert.False(File.Exists(old));
            Assert.Equal("ok", status("2026-10-02_20-00-00"));
            Assert.True(File.Exists(kept));
        }
    }

    // Mode normal : l'exe dans un dossier qui contient parametres.json, l'icône près de l'horloge,
    // la vérification de mise à jour sur un version.json local.
    [Fact]
    public void NormalModeRunsTrayChecksUpdatesAndQuits()
    {
        // Copies the test executable's folder into a new directory, so writing parametres.json
        // there changes how the app starts.
        string dir = App.NewDir(), home = App.NewDir();
        string exe = Path.Combine(dir, "Frame.exe");
        foreach (string f in Directory.GetFiles(Path.GetDirectoryName(App.Exe))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        // A local listener answers every request with the same version JSON; the update URL in
        // parametres.json points to it.
        var server = new HttpListener();
        int port = 48150;
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        new Thread(() => {
            try { while (true) {
                var c = server.GetContext();
                byte[] b = Encoding.UTF8.GetBytes("{\"version\":\"9.0.0\",\"notes\":\"Nouveautés\"}");
                c.Response.ContentType = "application/json"; c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
            } } catch { }
        }) { IsBackground = true }.Start();
        File.WriteAllText(Path.Combine(dir, "parametres.json"),
            "{\"autostart\":false,\"obsAuto\":false,\"updateUrl\":\"http://127.0.0.1:" + port + "/version.json\"}");
        // HOME and XDG_DATA_HOME redirect the app's local data, which is where port.txt and
        // journal.txt are read below.
        var env = new Dictionary<string, string> { { "HOME", home }, { "XDG_DATA_HOME", Path.Combine(home, "local") } };
        try
        {
            using (var app = new App(exe, new[] { "--sans-fenetre" }, Path.Combine(home, "local", "Riftplay", "port.txt"), env))
            {
                // In this mode the app picks a port in 47360–47369 and writes it to port.txt.
                Assert.InRange(app.Port, 47360, 47369);
                var upd = app.PostJson("/api/maj/verifier", new { });
                Assert.Equal("9.0.0", upd["available"]);
                Assert.Equal("1.12.0", upd["current"]);
                Assert.Contains("Touche", File.ReadAllText(Path.Combine(home, "local", "Riftplay", "journal.txt")));
                Assert.True(app.Quit());
            }
        }
        finally { server.Stop(); }
    }
}
