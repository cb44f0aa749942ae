using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

// Moments forts : les kills, multikills, objectifs et aces du joueur, lus dans les
// événements de la game (API Live Client Data), regroupés quand ils se suivent et classés
// du meilleur au moins bon ; découpés en clips par Clips (vertical 9:16 ou tel quel),
// à la demande ou tout seuls en fin de game.
static class Highlights {
    const double Before = 10, After = 5;   // secondes gardées avant le premier et après le dernier événement
    static readonly string[] Multi = { "Kill", "Kill", "Double kill", "Triple kill", "Quadra kill", "Penta kill" };
    static readonly int[] MultiScore = { 1, 1, 3, 5, 8, 12 };
    static readonly object Lock = new object();
    static readonly HashSet<string> Busy = new HashSet<string>();   // "id|numéro" en cours de découpe
    static int work;
    public static string State = "idle";

    // Les noms du joueur : ceux de ses kills et de ses morts, et sa ligne dans players.
    static Dictionary<string, object> Me(Dictionary<string, object> g, List<Dictionary<string, object>> ev, HashSet<string> names) {
        foreach (var e in ev.Where(e => J.Str(e, "EventName") == "ChampionKill")) {
            if (J.Str(e, "me") == "kill") names.Add(J.Str(e, "KillerName"));
            if (J.Str(e, "me") == "death") names.Add(J.Str(e, "VictimName"));
        }
        // Recorder marque la ligne du joueur (me) ; name = Riot ID « Nom#TAG », les événements disent « Nom ».
        var p = J.List(g, "players").OfType<Dictionary<string, object>>().FirstOrDefault(x => J.Bool(x, "me"));
        string name = J.Str(p, "name");
        if (name != null) { names.Add(name); names.Add(name.Split('#')[0]); }
        names.Remove(null);
        return p;
    }

    // Ce que vaut un événement pour le joueur : {kind, label, score}, ou null.
    static object[] Rate(Dictionary<string, object> e, HashSet<string> names, string team) {
        bool mine = names.Contains(J.Str(e, "KillerName") ?? ""), stolen = J.Str(e, "Stolen") == "True";
        switch (J.Str(e, "EventName")) {
            case "ChampionKill": return J.Str(e, "me") == "kill" ? new object[] { "kill", "Kill", 1 } : null;
            case "Multikill":
                int k = Math.Max(2, Math.Min(5, (int)J.Num(e, "KillStreak", 2)));
                return mine ? new object[] { "multikill", Multi[k], MultiScore[k] } : null;
            case "DragonKill": return mine ? new object[] { "objectif", stolen ? "Dragon volé" : "Dragon", stolen ? 6 : 2 } : null;
            case "HeraldKill": return mine ? new object[] { "objectif", stolen ? "Héraut volé" : "Héraut", stolen ? 6 : 2 } : null;
            case "BaronKill": return mine ? new object[] { "objectif", stolen ? "Baron volé" : "Baron", stolen ? 8 : 4 } : null;
            case "TurretKilled": return mine ? new object[] { "objectif", "Tour", 1 } : null;
            case "InhibKilled": return mine ? new object[] { "objectif", "Inhibiteur", 1 } : null;
            case "Ace": return names.Contains(J.Str(e, "Acer") ?? "") || (team != null && J.Str(e, "AcingTeam") == team)
                ? new object[] { "ace", "Ace", 2 } : null;
        }
        return null;
    }

    public static Dictionary<string, object> Detect(string id) {
        lock (Games.Lock) {
            var g = Games.Load(id); if (g == null) return null;
            var ev = J.List(g, "events").OfType<Dictionary<string, object>>().OrderBy(e => J.Num(e, "t")).ToList();
            var names = new HashSet<string>();
            string team = J.Str(Me(g, ev, names), "team");
            double length = J.Num(g, "duration");
            var items = new List<Dictionary<string, object>>();
            Dictionary<string, object> cur = null; int best = 0;
            foreach (var e in ev) {
                var r = Rate(e, names, team); if (r == null) continue;
                double t = J.Num(e, "t"); int score = (int)r[2];
                // Un événement proche du précédent prolonge le même moment ; le plus fort donne le nom.
                if (cur != null && t - Before <= J.Num(cur, "end")) {
                    cur["end"] = t + After; cur["score"] = (int)cur["score"] + score;
                    if (score > best) { best = score; cur["kind"] = r[0]; cur["label"] = r[1]; }
                    continue;
                }
                best = score;
                items.Add(cur = J.New("t", Math.Max(0, t - Before), "end", t + After, "kind", r[0], "label", r[1], "score", score));
            }
            foreach (var it in items) {
                if (length > 0) it["end"] = Math.Min(J.Num(it, "end"), length);
                it["t"] = Math.Round(J.Num(it, "t"), 2); it["end"] = Math.Round(J.Num(it, "end"), 2);
            }
            var hl = J.New("items", items.OrderByDescending(it => (int)it["score"]).ThenBy(it => J.Num(it, "t")).ToArray(), "at", Games.Now());
            g["highlights"] = hl; Games.Save(g);
            Log.Write("Moments forts de " + id + " : " + items.Count + " trouvés.");
            return hl;
        }
    }

    static bool Take(string id, int i) {
        lock (Lock) { if (!Busy.Add(id + "|" + i)) return false; work++; State = "découpage"; return true; }
    }
    static void Release(string id, int i) {
        lock (Lock) { if (i >= 0) Busy.Remove(id + "|" + i); work--; State = work > 0 ? "découpage" : "idle"; }
    }

    public static void ClipAsync(string id, int i) {
        if (!Take(id, i)) return;
        new Thread(() => { try { Cut(id, i); } finally { Release(id, i); } }) { IsBackground = true, Name = "moments" }.Start();
    }

    // Découpe le moment i ; il reçoit le numéro du clip fait (-1 en cas d'échec).
    static int Cut(string id, int i) {
        var item = J.List(J.D(Games.Load(id), "highlights"), "items").ElementAtOrDefault(i) as Dictionary<string, object>;
        string video = Games.VideoPath(id);
        if (item == null || video == null || !Clips.Installed) { Log.Write("Moment " + i + " de " + id + " : rien à découper (moment, vidéo ou ffmpeg absent)."); return -1; }
        var job = Clips.Add(new ClipJob(), id);
        string vf = Settings.Str("highlightsFormat") == "916" ? "crop=trunc(ih*9/32)*2:ih" : null;
        Clips.Run(job, () => Clips.Cut(job, video, J.Num(item, "t"), J.Num(item, "end"), J.Str(item, "label"), vf));
        if (job.Clip < 0) return -1;
        lock (Games.Lock) {
            var g = Games.Load(id);
            var it = J.List(J.D(g, "highlights"), "items").ElementAtOrDefault(i) as Dictionary<string, object>;
            if (it != null) { it["clip"] = job.Clip; Games.Save(g); }
        }
        return job.Clip;
    }

    public static object[] BusyItems(string id) {
        lock (Lock) return Busy.Where(k => k.StartsWith(id + "|")).Select(k => (object)int.Parse(k.Substring(id.Length + 1))).ToArray();
    }

    // Fin de game : détection puis découpe des meilleurs moments, et le montage qui les enchaîne.
    public static void AfterGame(string id) {
        if (!Settings.Bool("highlightsAuto") && !Program.ForceHighlights) return;
        lock (Lock) { work++; State = "découpage"; }
        new Thread(() => {
            try {
                var hl = Detect(id); if (hl == null) return;
                var done = new List<Dictionary<string, object>>();
                int count = Math.Min((int)Settings.Num("highlightsCount"), J.List(hl, "items").Count);
                for (int i = 0; i < count; i++) {
                    if (!Take(id, i)) continue;
                    try { int c = Cut(id, i); if (c >= 0) done.Add(J.New("t", J.Num((Dictionary<string, object>)J.List(hl, "items")[i], "t"), "clip", c)); }
                    finally { Release(id, i); }
                }
                if (Settings.Bool("highlightsMontage") && done.Count > 1) Montage(id, done.OrderBy(d => J.Num(d, "t")).ToList());
            } catch (Exception e) { Log.Write("Moments forts de " + id + " : " + e.Message); }
            finally { Release(id, -1); }
        }) { IsBackground = true, Name = "moments-forts" }.Start();
    }

    // Les clips mis bout à bout (même encodage : copie sans réencoder), dans l'ordre de la game.
    static void Montage(string id, List<Dictionary<string, object>> done) {
        var clips = J.List(Games.Load(id), "clips").OfType<Dictionary<string, object>>().ToList();
        var parts = done.Select(d => clips[(int)J.Num(d, "clip")]).ToList();
        double length = parts.Sum(c => J.Num(c, "duration"));
        var job = Clips.Add(new ClipJob(), id);
        Clips.Run(job, () => {
            string file = job.Path = Clips.NewFile(id), list = file + ".liste.part";
            File.WriteAllLines(list, parts.Select(c => "file '" + J.Str(c, "path").Replace('\\', '/').Replace("'", "'\\''") + "'"));
            try { Clips.Exec(Clips.Exe, "-f concat -safe 0 -i " + Clips.Q(list) + " -c copy -movflags +faststart -f mp4 " + Clips.Q(file + ".part"), job, length); }
            finally { File.Delete(list); }
            Clips.Finish(job, file, J.New("t", J.Num(parts[0], "t"), "duration", length, "title", "Moments forts"));
        });
    }
}
