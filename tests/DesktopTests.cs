/*
 * Tests the desktop-facing routes: champion and skin data served through the stub server or an
 * unreachable port, upload and validation of a custom theme image, the free-space report,
 * show-in-folder and clipboard copy on a prepared game, and shortcut creation outside Windows.
 * WithGame builds the game those last routes work on; Image and FreeGb are small helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Bureau (Afficher dans le dossier, copie d'un clip, place libre, raccourcis), thème image, Data Dragon.
public class DesktopTests
{
    static readonly bool Win = Environment.OSVersion.Platform == PlatformID.Win32NT;
    const string Id = "2026-01-02_03-04-05";

    [Fact]
    public void ChampionsAndSkinsComeFromDataDragon()
    {
        using (var app = new App(stubs: true))
        {
            Assert.Equal("14.24.1", app.GetJson("/api/ddragon")["version"]);
            var champions = App.Json.Deserialize<List<Dictionary<string, object>>>(app.Get("/api/ddragon/champions").Item2);
            Assert.Equal(new[] { "Ahri", "Garen", "Jinx" }, champions.Select(c => (string)c["id"]));
            Assert.Equal("103", champions[0]["key"]);
            var skins = App.Json.Deserialize<List<Dictionary<string, object>>>(app.Get("/api/ddragon/skins/Ahri").Item2);
            var five = skins.Single(s => (string)s["id"] == "Ahri_5");
            Assert.Equal(5, five["num"]);
            Assert.Equal("Ahri challenger", five["name"]);
            Assert.Equal(404, app.Get("/api/ddragon/skins/Zed").Item1);
        }
    }

    [Fact]
    public void NoDataDragonServerAnswersUnavailable()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        // Binding to port 0 gets a free port from the system; stopping at once leaves nothing
        // listening there.
        int closed = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        using (var app = new App(null, false, "--ddragon-url=http://127.0.0.1:" + closed + "/"))
        {
            // Without that server the version is null, the champion list answers 503 and skins
            // answer 404.
            Assert.Null(app.GetJson("/api/ddragon")["version"]);
            Assert.Equal(503, app.Get("/api/ddragon/champions").Item1);
            Assert.Equal(404, app.Get("/api/ddragon/skins/Ahri").Item1);
        }
    }

    [Fact]
    public void ThemeImageIsSavedAndServed()
    {
        using (var app = new App())
        {
            // The given leading bytes padded with zeros to 64 bytes.
            byte[] png = Image(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var r = app.Raw("POST", "/api/theme/image", png, "image/png", null);
            Assert.Equal(200, r.Item1);
            var settings = app.GetJson("/api/reglages");
            Assert.Equal("image", settings["theme"]);
            Assert.Equal("theme.png", settings["themeImage"]);
            Assert.Equal(png, app.Raw("GET", "/theme/perso", null, null, null).Item2);
            // Une image JPEG remplace la PNG.
            byte[] jpg = Image(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 });
            Assert.Equal(200, app.Raw("POST", "/api/theme/image", jpg, "image/jpeg", null).Item1);
            Assert.Equal(jpg, app.Raw("GET", "/theme/perso", null, null, null).Item2);
            // The upload replaces the earlier file, so theme.png must be gone.
            Assert.False(File.Exists(Path.Combine(app.Data, "theme.png")));
        }
    }

    [Fact]
    public void ThemeImageRefusesWhatIsNotAnImage()
    {
        using (var app = new App())
        {
            byte[] png = Image(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var bad = new[] {
                Tuple.Create(System.Text.Encoding.UTF8.GetBytes("pas une image"), "image/png"),
                Tuple.Create(png, "image/jpeg"),          // type annoncé et contenu différents
                Tuple.Create(png, "text/plain") };
            foreach (var b in bad)
            {
                var r = app.Send("POST", "/api/theme/image", b.Item1, b.Item2, null);
                Assert.Equal(400, r.Item1);
                Assert.Contains("image", (string)App.Parse(r)["error"], StringComparison.OrdinalIgnoreCase);
            }
            // After the three refusals the theme is still "riftplay" and no custom image is
            // served.
            Assert.Equal("riftplay", app.GetJson("/api/reglages")["theme"]);
            Assert.Equal(404, app.Get("/theme/perso").Item1);
        }
    }

    [Fact]
    public void FreeSpaceIsTheVideosFolderDrive()
    {
        using (var app = new App())
        {
            double free = FreeGb(app.Data);   // le dossier des vidéos du mode test y est
            // The ±0.5 GB tolerance covers other disk writes between the two readings.
            Assert.InRange(Convert.ToDouble(app.GetJson("/api/etat")["freeGb"]), free - 0.5, free + 0.5);
        }
    }

    [Fact]
    public void ShowInFolderRunsExplorerOnTheFile()
    {
        using (var app = WithGame(out string video, out string clip))
        {
            Assert.Equal(200, app.Post("/api/ouvrir", new { id = Id }).Item1);
            Assert.Equal(200, app.Post("/api/ouvrir", new { id = Id, n = 0 }).Item1);
            // Waits up to 10 s until the captured output mentions the clip path, then checks both
            // explorer command lines.
            Assert.Contains("explorer.exe /select," + video, App.Wait(() => app.Output, o => o.Contains(clip), 10));
            Assert.Contains("explorer.exe /select," + clip, app.Output);
            // Clip 1 points to a file that was never created, and game …06 does not exist, so both
            // answer 404.
            Assert.Equal(404, app.Post("/api/ouvrir", new { id = Id, n = 1 }).Item1);   // clip sans fichier
            Assert.Equal(404, app.Post("/api/ouvrir", new { id = "2026-01-02_03-04-06" }).Item1);
        }
    }

    [Fact]
    public void CopyingAClipPutsItOnTheClipboard()
    {
        using (var app = WithGame(out string video, out string clip))
        {
            var r = app.Post("/api/clip/copier", new { id = Id, n = 0 });
            Assert.Equal(200, r.Item1);
            Assert.Equal(true, App.Parse(r)["ok"]);
            Assert.Equal(404, app.Post("/api/clip/copier", new { id = Id, n = 1 }).Item1);
        }
    }

    // Hors de Windows seulement : sous Windows, il poserait de vrais raccourcis sur le Bureau.
    [Fact]
    public void ShortcutsWithoutWindowsAreLoggedNotThrown()
    {
        // Returns at once on Windows, so the test passes there without running.
        if (Win) return;
        string data = App.NewDir();
        // Runs the exe directly with --raccourci instead of through App, because it does not start
        // a server to wait for.
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + App.Exe + "\" \"--dossier-donnees=" + data + "\" --raccourci") { UseShellExecute = false });
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("Raccourci", File.ReadAllText(Path.Combine(data, "_local", "journal.txt")));
    }

    static byte[] Image(byte[] magic) { var b = new byte[64]; magic.CopyTo(b, 0); return b; }

    static double FreeGb(string dir)
    {
        // 1073741824 is 2^30 bytes per GiB.
        if (Win) return new DriveInfo(Path.GetPathRoot(dir)).AvailableFreeSpace / 1073741824.0;
        var p = Process.Start(new ProcessStartInfo("df", "-B1 --output=avail \"" + dir + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        string s = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        // df -B1 prints a header, then the free bytes on the second line.
        return double.Parse(s.Split('\n')[1].Trim()) / 1073741824.0;
    }

    // Une game avec sa vidéo et deux clips, dont le second n'a plus de fichier.
    static App WithGame(out string video, out string clip)
    {
        // The folder name has a space and an accented letter, so paths go through the routes
        // unaltered.
        string data = App.NewDir(), dir = Path.Combine(data, "mes vidéos");
        Directory.CreateDirectory(dir);
        video = Path.Combine(dir, "game.mp4"); clip = Path.Combine(dir, "clip 1.mp4");
        File.WriteAllText(video, "vidéo"); File.WriteAllText(clip, "clip");
        App.WriteGame(data, new Dictionary<string, object> { { "id", Id }, { "status", "terminée" },
            { "video", new Dictionary<string, object> { { "path", video } } },
            { "clips", new object[] { new Dictionary<string, object> { { "path", clip } },
                new Dictionary<string, object> { { "path", Path.Combine(dir, "parti.mp4") } } } } });
        return new App(data);
    }
}
