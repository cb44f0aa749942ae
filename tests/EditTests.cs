/*
 * Tests the clip editing routes on a game whose clip 0 is a real video: cutting segments into a
 * new clip and rejecting invalid segments, renaming, and subtitles that first need an engine
 * download and then run a fake command-line engine. It builds on ClipTests' NewGame, Job and
 * Fetch.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Outils d'édition des clips (/api/edit/…) : couper, sous-titres.
public class EditTests
{
    const string Id = ClipTests.Id;

    // Une game dont le clip 0 est une vraie vidéo de 'seconds'.
    static string GameWithClip(double seconds)
    {
        // NewGame supplies the folder and the ffmpeg wrapper; the record is then overwritten under
        // the same Id with only this clip.
        string data = ClipTests.NewGame(1);
        string f = App.MakeVideo(Path.Combine(data, "videos", "Clips", "c.mp4"), seconds);
        App.WriteGame(data, new Dictionary<string, object> { { "id", Id }, { "clips", new[] { new { path = f, t = 4, duration = seconds, title = "C" } } } });
        return data;
    }

    [Fact]
    public void CutKeepsSegmentsAsNewClip()
    {
        using (var app = new App(GameWithClip(10)))
        {
            var s = ClipTests.Job(app, app.PostJson("/api/edit/lancer", new { id = Id, n = 0, kind = "couper",
                segments = new[] { new { start = 5, end = 8 }, new { start = 1, end = 3 } } }));
            Assert.Equal("ok", s["state"]); Assert.Equal("couper", s["kind"]); Assert.Equal(1, s["clip"]);
            Assert.InRange(App.Duration(ClipTests.Fetch(app, 1)), 4.8, 5.3);
            Assert.InRange(App.Duration(ClipTests.Fetch(app, 0)), 9.8, 10.3);
            var clip = (Dictionary<string, object>)((object[])app.GetJson("/api/partie/" + Id)["clips"])[1];
            Assert.Equal(5, clip["duration"]); Assert.Equal("C (coupé)", clip["title"]);
            string bad = "Passages invalides : chacun doit avoir une fin après son début, dans le clip, sans se chevaucher.";
            // Refused in turn: a reversed segment, overlapping 1–4 and 3–5, 8–12 running past the
            // 10 s clip, no segments, and a nonexistent clip 7.
            var cases = new[] {
                new object[] { new { id = Id, n = 0, kind = "couper", segments = new[] { new { start = 3, end = 2 } } }, bad },
                new object[] { new { id = Id, n = 0, kind = "couper", segments = new[] { new { start = 1, end = 4 }, new { start = 3, end = 5 } } }, bad },
                new object[] { new { id = Id, n = 0, kind = "couper", segments = new[] { new { start = 8, end = 12 } } }, bad },
                new object[] { new { id = Id, n = 0, kind = "couper", segments = new object[0] }, "Aucun passage à garder." },
                new object[] { new { id = Id, n = 7, kind = "couper", segments = new[] { new { start = 1, end = 2 } } }, "Clip introuvable." } };
            foreach (var c in cases)
            {
                var r = app.Post("/api/edit/lancer", c[0]);
                Assert.Equal(400, r.Item1); Assert.Equal(c[1], App.Parse(r)["error"]);
            }
        }
    }

    [Fact]
    public void RenameClip()
    {
        string data = App.NewDir();
        // The clip file need not exist, because renaming only touches the record.
        App.WriteGame(data, new Dictionary<string, object> { { "id", Id }, { "clips", new[] { new { path = "c.mp4", title = "Clip" } } } });
        using (var app = new App(data))
        {
            // The title comes back trimmed; a blank title gives 400 and the nonexistent clip 1
            // gives 404.
            Assert.Equal("Double kill", app.PostJson("/api/edit/titre", new { id = Id, n = 0, title = "  Double kill " })["title"]);
            Assert.Equal("Double kill", ((Dictionary<string, object>)((object[])app.GetJson("/api/partie/" + Id)["clips"])[0])["title"]);
            var r = app.Post("/api/edit/titre", new { id = Id, n = 0, title = " " });
            Assert.Equal(400, r.Item1); Assert.Equal("Donne un titre au clip.", App.Parse(r)["error"]);
            r = app.Post("/api/edit/titre", new { id = Id, n = 1, title = "x" });
            Assert.Equal(404, r.Item1); Assert.Equal("Clip introuvable.", App.Parse(r)["error"]);
        }
    }

    [Fact]
    public void SubtitlesNeedWhisperThenBurnTheTranscript()
    {
        string data = GameWithClip(3);
        using (var app = new App(data))
        {
            var s = app.GetJson("/api/edit/sous-titres");
            Assert.False((bool)s["installed"]); Assert.Equal("idle", s["state"]);
            var go = new { id = Id, n = 0, kind = "sous-titres" };
            var r = app.Post("/api/edit/lancer", go);
            Assert.Equal(400, r.Item1); Assert.StartsWith("Les sous-titres automatiques ne sont pas encore installés", (string)App.Parse(r)["error"]);
            app.Post("/api/edit/sous-titres", null);
            s = App.Wait(() => app.GetJson("/api/edit/sous-titres"), x => (string)x["state"] == "erreur");
            Assert.StartsWith("Téléchargement du moteur de sous-titres impossible", (string)s["error"]);
            // Un faux whisper-cli : il écrit le SRT demandé par -of.
            string dir = Path.Combine(data, "_local", "whisper"), exe = Path.Combine(dir, "whisper-cli.exe");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "ggml-large-v3-turbo-q5_0.bin"), "");
            File.WriteAllText(exe, "#!/bin/sh\nwhile [ $# -gt 0 ]; do [ \"$1\" = -of ] && o=\"$2\"; shift; done\n"
                + "printf '1\\n00:00:00,000 --> 00:00:02,500\\nBonjour Frame\\n\\n' > \"$o.srt\"\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            s = ClipTests.Job(app, app.PostJson("/api/edit/lancer", go));
            // The job ends at the step "incrustation" with the SRT's single line, and the new clip
            // 1 keeps the 3 s length.
            Assert.Equal("ok", s["state"]); Assert.Equal("incrustation", s["step"]);
            Assert.Equal(new object[] { "Bonjour Frame" }, (object[])((Dictionary<string, object>)s["subs"])["lines"]);
            Assert.InRange(App.Duration(ClipTests.Fetch(app, 1)), 2.8, 3.3);
        }
    }
}
