using System.Collections.Generic;
using System.IO;
using Xunit;

// Démarrage, réglages, games et vidéo, nettoyage, mode normal.
public class StartTests
{
    [Fact]
    public void StartsAnswersPingAndQuits()
    {
        using (var app = new App())
        {
            Assert.Equal("Riftplay", app.Get("/api/ping").Item2);
            Assert.True(app.Quit());
        }
    }
}
