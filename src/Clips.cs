using System;
using System.Collections.Generic;
// ÉBAUCHE : remplie par son issue.
class ClipJob { public string Id, Game, Path, State, Error; public double Progress; public int Clip = -1; }
static class Clips {
    public static string Exe { get { return System.IO.Path.Combine(Program.LocalDir, "ffmpeg", "ffmpeg.exe"); } }
    public static void StartDownload() { }
    public static Dictionary<string, object> Status() { return J.New(); }
    public static string Start(Dictionary<string, object> o, out string error) { error = "à faire"; return null; }
    public static Dictionary<string, object> JobStatus(string job) { return J.New(); }
    public static void CleanTemp() { }
}
