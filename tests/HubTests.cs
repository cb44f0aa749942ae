using System.IO;
using System.Net;
using Xunit;

// La page du hub : servie depuis les ressources embarquées de l'exe.
public class HubTests
{
    [Fact]
    public void ServesEmbeddedHubPage()
    {
        // Sans dossier app/ à côté de l'exe, Program.AppFile lit la ressource embarquée.
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(App.Exe), "app")));
        using (var app = new App())
        {
            var req = (HttpWebRequest)WebRequest.Create("http://localhost:" + app.Port + "/");
            // No proxy, so the request goes straight to localhost.
            req.Proxy = null;
            using (var res = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(res.GetResponseStream()))
            {
                Assert.StartsWith("text/html", res.ContentType);
                string page = r.ReadToEnd();
                Assert.Contains("'X-Riftplay':'1'", page);
                // The page must match src/app/index.html byte for byte.
                Assert.Equal(File.ReadAllText(Path.Combine(App.Root, "src", "app", "index.html")), page);
            }
            Assert.Equal(200, app.Get("/index.html").Item1);
            Assert.Equal(404, app.Get("/absent.html").Item1);
            // Quit must report that the app stopped.
            Assert.True(app.Quit());
        }
    }
}
