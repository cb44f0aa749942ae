using System;
using System.Collections.Generic;
// ÉBAUCHE : remplie par son issue.
static class DDragon {
    public static string Version() { return null; }
    public static List<object> Champions() { return null; }
    public static List<object> Skins(string champion) { return null; }
}
