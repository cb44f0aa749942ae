using System;
using System.Collections.Generic;
// ÉBAUCHE : remplie par son issue.
static class ObsSetup {
    public static string SystemExe() { return null; }
    public static string Password() { return null; }
    public static void PrepareWebsocket(int port) { }
    public static Dictionary<string, object> Configure() { throw new NotImplementedException(); }
}
