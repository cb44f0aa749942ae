using System;
using System.Net;
// ÉBAUCHE : remplie par son issue.
static class Theme {
    public static string SaveImage(HttpListenerRequest req) { return "à faire"; }
    public static string ImagePath() { return null; }
    public static string TypeOf(string path) { return "image/png"; }
}
