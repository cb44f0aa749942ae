using System;
using System.Net;
// ÉBAUCHE : remplie par son issue.
static class Edit {
    public static void Handle(HttpListenerRequest req, HttpListenerResponse res, string path, string method) {
        Program.SendJson(res, 404, J.New("error", "Introuvable"));
    }
}
