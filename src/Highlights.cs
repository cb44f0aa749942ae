using System;
using System.Collections.Generic;
// ÉBAUCHE : remplie par son issue.
static class Highlights {
    public static string State = "idle";
    public static Dictionary<string, object> Detect(string id) { return null; }
    public static void ClipAsync(string id, int i) { }
    public static object[] BusyItems(string id) { return new object[0]; }
    public static void AfterGame(string id) { }
}
