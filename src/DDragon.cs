/*
 * Fetches the latest Data Dragon version, the French champion list and per-champion skin lists,
 * and caches each in static fields after the first successful read. Champions and Skins first need
 * Version, and Lock is held across the HTTP request, so concurrent callers wait for a single fetch
 * instead of repeating it. A failed fetch is logged, leaves its cache empty and is tried again on
 * the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

// Data Dragon de Riot (Program.DDragonUrl) : dernière version, champions et skins en
// français, pour le thème « skin ». Gardés en mémoire une fois lus ; null quand le
// serveur ne répond pas ou que le champion est inconnu.
static class DDragon {
    static readonly object Lock = new object();
    static string version;
    static List<object> champions;
    static readonly Dictionary<string, List<object>> Skinsets = new Dictionary<string, List<object>>();

    static object Get(string path) {
        var r = (HttpWebRequest)WebRequest.Create(Program.DDragonUrl + path);
        r.UserAgent = "Frame/" + Program.Version; r.Timeout = 15000;
        using (var resp = r.GetResponse()) using (var s = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return J.Read(s.ReadToEnd());
    }

    public static string Version() {
        lock (Lock) {
            if (version == null)
                try { version = ((object[])Get("api/versions.json"))[0] as string; }
                catch (Exception e) { Log.Write("Data Dragon injoignable : " + e.Message); }
            return version;
        }
    }

    // [{id, key, name}], par nom.
    public static List<object> Champions() {
        string v = Version();
        if (v == null) return null;
        lock (Lock) {
            if (champions == null)
                try {
                    var data = J.D(Get("cdn/" + v + "/data/fr_FR/champion.json") as Dictionary<string, object>, "data");
                    // Sorted by display name with the current culture's rules; each entry keeps
                    // only id, key and name.
                    champions = data.Values.OfType<Dictionary<string, object>>().OrderBy(c => J.Str(c, "name"), StringComparer.CurrentCulture)
                        .Select(c => (object)J.New("id", J.Str(c, "id"), "key", J.Str(c, "key"), "name", J.Str(c, "name"))).ToList();
                } catch (Exception e) { Log.Write("Champions de Data Dragon illisibles : " + e.Message); }
            return champions;
        }
    }

    // [{id "Ahri_5", num, name}] : id au format du réglage themeSkin.
    public static List<object> Skins(string champion) {
        string v = Version();
        if (v == null) return null;
        lock (Lock) {
            List<object> list;
            if (Skinsets.TryGetValue(champion, out list)) return list;
            try {
                var c = J.D(J.D(Get("cdn/" + v + "/data/fr_FR/champion/" + champion + ".json") as Dictionary<string, object>, "data"), champion);
                // An unknown champion returns null without caching, so it is asked for again next
                // time.
                if (c == null) return null;
                list = J.List(c, "skins").OfType<Dictionary<string, object>>().Select(s => (object)J.New(
                    "id", champion + "_" + (int)J.Num(s, "num"), "num", (int)J.Num(s, "num"), "name", J.Str(s, "name"))).ToList();
                Skinsets[champion] = list;
            } catch (Exception e) { Log.Write("Skins de " + champion + " introuvables : " + e.Message); }
            return list;
        }
    }
}
