/*
 * Keeps each recorded game as a JSON file in a "parties" folder under the data directory, named by
 * a timestamp id. Load and Save are the base pair: Save writes a .tmp file, then swaps it over the
 * real file and stamps updatedAt. The editing operations take the shared lock, Load, change the
 * dictionary and Save, so two edits to the same game never interleave. Summaries builds the light
 * list for the panel, caching each summary by the file's write time and adding a fresh "live" flag
 * on every call. Video and clip files are only returned or deleted when their extension is a known
 * video type and the file exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Une "game" = une partie enregistrée. Un fichier data/parties/<id>.json par partie.
static class Games {
    /// <summary>
    /// C# locks are re-entrant for the same thread, so methods holding Lock can still call Load and
    /// Save, which take it again.
    /// </summary>
    public static readonly object Lock = new object();
    /// <summary>
    /// Only digits, hyphens and one underscore can match, so an id that passes can never carry a
    /// path separator into FileOf.
    /// </summary>
    static readonly Regex IdRx = new Regex(@"^\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}$");
    /// <summary>
    /// Compared against the lower-cased extension in IsVideo, so ".MP4" matches too.
    /// </summary>
    static readonly string[] VideoExt = { ".mp4", ".mkv", ".mov", ".webm", ".flv" };
    // Cache des résumés : relire et reparseler des dizaines de fichiers JSON à chaque RAFRAÎCHIR
    // coûtait cher. La clé est la date de modification, donc une game modifiée se relit.
    static readonly Dictionary<string, KeyValuePair<DateTime, Dictionary<string, object>>> Cache =
        new Dictionary<string, KeyValuePair<DateTime, Dictionary<string, object>>>();

    /// <summary>
    /// Rebuilt from Program.DataDir on every access rather than stored.
    /// </summary>
    public static string Dir { get { return Path.Combine(Program.DataDir, "parties"); } }

    // L'id sert aussi de nom de fichier : validation stricte.
    public static bool ValidId(string id) { return id != null && IdRx.IsMatch(id); }
    /// <summary>
    /// Does no checking of its own: Load and Save validate the id before calling it.
    /// </summary>
    static string FileOf(string id) { return Path.Combine(Dir, id + ".json"); }

    /// <summary>
    /// Uses the invariant culture so digits and separators match IdRx whatever the machine's
    /// regional settings are.
    /// </summary>
    public static string NewId(DateTime when) {
        return when.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Falls back to the current local time when parsing fails. ScreenId has month 00, so it never
    /// parses and always gets DateTime.Now.
    /// </summary>
    public static DateTime IdTime(string id) {
        DateTime d;
        return DateTime.TryParseExact(id, "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out d) ? d : DateTime.Now;
    }

    // Le fichier de game est "grand public" (il contient notes, ratio, multikillers...) :
    // accès sérialisé.
    // "Écran" = l'enregistrement continu. Identifiant fixe : il remplace à chaque redémarrage.
    public const string ScreenId = "0000-00-00_00-00-00";

    // Un clip de l'écran vient de se terminer : on l'ajoute à la game "Écran" pour qu'il
    // apparaisse dans le panneau (sinon il n'est jamais indexé et reste inaccessible).
    public static void AddScreenClip(Dictionary<string, object> clip) {
        // Appending to the continuous recording is a read-modify-write, so the whole sequence runs
        // under Lock.
        lock (Lock) {
            var g = Load(ScreenId);
            // The first screen clip creates a skeleton record. Its video status "aucune" keeps
            // Cleanup from ever acting on it.
            if (g == null) g = J.New("id", ScreenId, "screen", true, "champion", "Écran",
                "startedAt", Now(), "status", "terminée",
                "video", J.New("status", "aucune"), "events", new object[0], "players", new object[0],
                "notes", new Dictionary<string, object>(), "custom", new object[0],
                "clips", new object[0], "star", false, "note", "");
            // The list is written back into g so the appended list is the one Save serializes.
            var clips = J.List(g, "clips"); clips.Add(clip); g["clips"] = clips;
            Save(g);
        }
    }

    /// <summary>
    /// Local time with its UTC offset. Cleanup reads startedAt back through
    /// DateTimeOffset.TryParse.
    /// </summary>
    public static string Now() {
        return DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }

    // ----- lecture/écriture d'une game complète -----

    public static Dictionary<string, object> Load(string id) {
        // An invalid id returns null before any file name is built.
        if (!ValidId(id)) return null;
        lock (Lock) {
            string f = FileOf(id);
            if (!File.Exists(f)) return null;
            // Only IOException becomes null. Any other exception reaches the caller.
            try { return J.Obj(File.ReadAllText(f, Encoding.UTF8)); }
            catch (IOException) { return null; }
        }
    }

    public static void Save(Dictionary<string, object> g) {
        string id = J.Str(g, "id");
        // A record without a valid id is silently not written.
        if (!ValidId(id)) return;
        lock (Lock) {
            Directory.CreateDirectory(Dir);
            // This mutates the caller's dictionary, so the object passed in also carries the new
            // updatedAt.
            g["updatedAt"] = Now();
            string f = FileOf(id), tmp = f + ".tmp";
            // The .tmp file is written first, so a write that fails leaves the existing .json
            // untouched.
            File.WriteAllText(tmp, J.Write(g), new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save of a game uses Move
            // instead.
            if (File.Exists(f)) File.Replace(tmp, f, null, true); else File.Move(tmp, f);
        }
    }

    // Résumé léger de toutes les games (pour la liste).
    // Résumé d'une game, mémorisé tant que le fichier n'a pas changé.
    public static List<Dictionary<string, object>> Summaries(bool screen = false) {
        var list = new List<Dictionary<string, object>>();
        if (!Directory.Exists(Dir)) return list;
        // Read once per call, outside the lock, and compared against every id below.
        string current = (Program.Rec != null) ? Program.Rec.CurrentId : null;
        lock (Lock) {
            var seen = new HashSet<string>();
            foreach (string path in Directory.GetFiles(Dir, "*.json")) {
                string id = Path.GetFileNameWithoutExtension(path);
                // The screen game is listed only when the caller asks for it.
                if (!ValidId(id) || (id == ScreenId && !screen)) continue;
                // The id is marked as seen before reading. A file that fails to read therefore
                // keeps its old cache entry instead of being pruned.
                seen.Add(id);
                // Any write, including Save stamping updatedAt, changes this value and invalidates
                // the cached summary.
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                KeyValuePair<DateTime, Dictionary<string, object>> hit;
                Dictionary<string, object> g;
                if (Cache.TryGetValue(id, out hit) && hit.Key == stamp) {
                    g = hit.Value;
                } else {
                    Dictionary<string, object> gg;
                    try { gg = J.Obj(File.ReadAllText(path, Encoding.UTF8)); }
                    catch (IOException) { continue; }
                    // Null results are not cached, so the file is retried on the next call.
                    if (gg == null) continue;
                    g = Summary(gg);
                    Cache[id] = new KeyValuePair<DateTime, Dictionary<string, object>>(stamp, g);
                }
                // "live" se calcule à chaque fois : il change sans pour autant modifier le fichier.
                var copy = new Dictionary<string, object>(g);
                copy["live"] = (id == current);
                list.Add(copy);
            }
            // Keys are copied to a list first, because removing entries while enumerating
            // Cache.Keys would throw. This drops the summaries of deleted files.
            foreach (string gone in new List<string>(Cache.Keys)) if (!seen.Contains(gone)) Cache.Remove(gone);
        }
        // Ids are zero-padded timestamps, so descending string order is newest first. ScreenId,
        // being all zeros, sorts last.
        return list.OrderByDescending(s => J.Str(s, "id")).ToList();
    }

    /// <summary>
    /// Flattens a full record to the fields the list needs. hasNotes is true when any of these is
    /// present: the free note, a non-empty notes map, or at least one custom entry.
    /// </summary>
    static Dictionary<string, object> Summary(Dictionary<string, object> g) {
        var video = J.D(g, "video") ?? new Dictionary<string, object>();
        var notes = J.D(g, "notes");
        return J.New(
            "id", J.Str(g, "id"), "screen", J.Str(g, "id") == ScreenId, "kind", J.Str(g, "kind"), "exe", J.Str(g, "exe"),
            "startedAt", J.Str(g, "startedAt"), "mode", J.Str(g, "mode"),
            "mapNumber", J.Num(g, "mapNumber"), "champion", J.Str(g, "champion"), "championKey", J.Str(g, "championKey"),
            "skin", J.Num(g, "skin"), "kda", J.D(g, "kda"),
            "result", J.Str(g, "result"), "resultChecked", J.Bool(g, "resultChecked"),
            // -1 = l'indexation n'a pas encore tourné : sans ça, une game jamais passée par
            // l'indexation affichait "surligné" alors qu'elle n'avait jamais été analysée.
            "highlights", J.Get(g, "highlights") == null ? -1 : J.List(J.D(g, "highlights"), "items").Count,
            "duration", J.Num(g, "duration"),
            "star", J.Bool(g, "star"), "status", J.Str(g, "status"),
            "multikill", J.Num(g, "multikill"),
            "hasNotes", !string.IsNullOrEmpty(J.Str(g, "note")) || (notes != null && notes.Count > 0)
                || J.List(g, "custom").Count > 0,
            "clips", J.List(g, "clips").Count,
            "video", J.New("status", J.Str(video, "status"), "size", J.Num(video, "size"), "error", J.Str(video, "error"))
        );
    }

    // Modification partielle (étoile, ratio, notes de perso, note libre, retours perso).
    public static Dictionary<string, object> Patch(string id, Dictionary<string, object> changes) {
        // The load, the edits and the save run under one lock, so concurrent patches can't
        // overwrite each other.
        lock (Lock) {
            var g = Load(id);
            if (g == null) return null;
            object v;
            // Values of the wrong type are ignored rather than rejected.
            if (changes.TryGetValue("star", out v) && v is bool) g["star"] = v;
            if (changes.TryGetValue("note", out v) && v is string) g["note"] = Limit((string)v, 8000);
            var notes = J.D(changes, "notes");
            if (notes != null) {
                var current = J.D(g, "notes") ?? new Dictionary<string, object>();
                foreach (var kv in notes) {
                    // Keys longer than 40 characters are skipped.
                    if (kv.Key.Length > 40) continue;
                    string text = ((kv.Value as string) ?? "").Trim();
                    // A blank, whitespace-only or non-string value deletes that key. For example,
                    // {"X": "  "} removes note X.
                    if (text.Length == 0) current.Remove(kv.Key);
                    else current[kv.Key] = Limit(text, 2000);
                }
                g["notes"] = current;
            }
            // When present, "custom" replaces the whole list. At most 300 dictionary items are
            // kept, and items with an empty id or an id over 40 characters are dropped.
            var custom = J.A(changes, "custom");
            if (custom != null) {
                var fixedList = new List<object>();
                foreach (var it in custom.OfType<Dictionary<string, object>>().Take(300)) {
                    string cid = J.Str(it, "id") ?? "";
                    if (cid.Length == 0 || cid.Length > 40) continue;
                    // The time is rounded to two decimals, so 12.3456 is stored as 12.35.
                    fixedList.Add(J.New("id", cid, "t", Math.Round(J.Num(it, "t"), 2),
                        "text", Limit(J.Str(it, "text") ?? "", 300)));
                }
                g["custom"] = fixedList;
            }
            Save(g);
            // The returned record includes the updatedAt just stamped by Save.
            return g;
        }
    }

    /// <summary>
    /// Truncates to the first max characters. s must not be null.
    /// </summary>
    static string Limit(string s, int max) { return s.Length <= max ? s : s.Substring(0, max); }

    // Supprime la vidéo. 'all' : supprime aussi la fiche, et 'clips' supprime en plus
    // les fichiers des clips de la game.
    public static string Delete(string id, bool all, bool clips = false) {
        // Checked before taking the lock. The method returns null on success and a user-facing
        // message otherwise.
        if (Program.Rec != null && Program.Rec.CurrentId == id) return "Cette game est en cours d'enregistrement.";
        lock (Lock) {
            var g = Load(id);
            if (g == null) return "Game introuvable.";
            var video = J.D(g, "video");
            string path = J.Str(video, "path");
            // Only paths with a known video extension are deleted.
            if (!string.IsNullOrEmpty(path) && IsVideo(path) && File.Exists(path)) {
                try { File.Delete(path); }
                catch (Exception e) { return "Impossible de supprimer la vidéo (elle est peut-être ouverte) : " + e.Message; }
            }
            if (all) {
                if (clips) {
                    foreach (var c in J.List(g, "clips").OfType<Dictionary<string, object>>()) {
                        string p = J.Str(c, "path");
                        if (!string.IsNullOrEmpty(p) && IsVideo(p) && File.Exists(p)) {
                            // A clip that fails to delete is only logged, and the loop goes on.
                            try { File.Delete(p); } catch (Exception e) { Log.Write("Clip non supprimé (" + p + ") : " + e.Message); }
                        }
                    }
                }
                // The record file itself goes last, after its video and clips.
                File.Delete(FileOf(id));
                return null;
            }
            // Only an "ok" video is marked as deleted. Any other status is left as it was.
            if (video != null && J.Str(video, "status") == "ok") {
                video["status"] = "supprimée"; video["deletedAt"] = Now();
            }
            Save(g);
            return null;
        }
    }

    /// <summary>
    /// Path.GetExtension returns an empty string when there is no extension, which gives false.
    /// </summary>
    public static bool IsVideo(string path) {
        return VideoExt.Contains(Path.GetExtension(path).ToLowerInvariant());
    }

    public static string VideoPath(string id) {
        var g = Load(id); var video = J.D(g, "video");
        string path = J.Str(video, "path");
        // Returns null unless the stored path is non-empty, has a video extension and exists on
        // disk.
        return (string.IsNullOrEmpty(path) || !IsVideo(path) || !File.Exists(path)) ? null : path;
    }

    public static string ClipPath(string id, int n) {
        var g = Load(id); var clips = J.List(g, "clips");
        // n is the position in the clips list, so it is checked against the list's bounds.
        if (n < 0 || n >= clips.Count) return null;
        string path = J.Str(clips[n] as Dictionary<string, object>, "path");
        return (string.IsNullOrEmpty(path) || !IsVideo(path) || !File.Exists(path)) ? null : path;
    }

    public static void AddClip(string id, Dictionary<string, object> clip) {
        lock (Lock) {
            var g = Load(id); if (g == null) return;
            // A missing game is ignored. The new clip's index equals the previous clip count.
            var clips = J.List(g, "clips"); clips.Add(clip); g["clips"] = clips; Save(g);
        }
    }

    public static Dictionary<string, object> PatchClip(string id, int n, string key, object value) {
        lock (Lock) {
            var g = Load(id); var clips = J.List(g, "clips");
            if (g == null || n < 0 || n >= clips.Count) return null;
            var c = clips[n] as Dictionary<string, object>; if (c == null) return null;
            // Sets any key to any value with no checks, then saves and returns the clip
            // dictionary.
            c[key] = value; g["clips"] = clips; Save(g);
            return c;
        }
    }

    public static string DeleteClip(string id, int n) {
        lock (Lock) {
            var g = Load(id); var clips = J.List(g, "clips");
            if (g == null || n < 0 || n >= clips.Count) return "Clip introuvable.";
            string path = J.Str(clips[n] as Dictionary<string, object>, "path");
            if (!string.IsNullOrEmpty(path) && IsVideo(path) && File.Exists(path)) {
                // If the file can't be deleted, the record is left unchanged.
                try { File.Delete(path); }
                catch (Exception e) { return "Impossible de supprimer le clip : " + e.Message; }
            }
            // Removing entry n shifts every later clip down one index.
            clips.RemoveAt(n); g["clips"] = clips;
            // les moments (auto ou perso) pointent vers des clips par numéro : recalcul.
            var hl = J.D(g, "highlights");
            if (hl != null) {
                foreach (var it in J.List(hl, "items").OfType<Dictionary<string, object>>()) {
                    // Items without a clip read as -1 and are left alone. Deleting clip 2, for
                    // example, removes "clip" from items pointing at 2, turns 3 into 2 and leaves
                    // 1 as it is.
                    int c = (int)J.Num(it, "clip", -1);
                    if (c == n) it.Remove("clip");
                    else if (c > n) it["clip"] = c - 1;
                }
            }
            Save(g);
            return null;
        }
    }

    // Nettoyage : supprime les VIDÉOS des games (non-étoilées) plus vieilles que le délai.
    // La fiche et les vignettes sont conservées (pages perso). Le game sous enregistrement
    // n'est jamais touchée.
    public static void Cleanup() {
        // Every failure is caught and logged, so a cleanup pass never throws.
        try {
            int days = (int)Settings.Num("cleanupDays");
            // A value of zero or less disables cleanup.
            if (days <= 0 || !Directory.Exists(Dir)) return;
            // The whole pass is skipped while a game is being played.
            if (Program.Rec != null && Program.Rec.InGame) return; // pas pendant une game
            // With 30 days, only games whose startedAt is more than 30 days before now qualify.
            var limit = DateTimeOffset.Now.AddDays(-days);
            foreach (string file in Directory.GetFiles(Dir, "*.json")) {
                string id = Path.GetFileNameWithoutExtension(file);
                if (!ValidId(id) || (Program.Rec != null && Program.Rec.CurrentId == id)) continue;
                // The lock is taken per file, so other operations can run between files.
                lock (Lock) {
                    var g = Load(id); if (g == null) continue;
                    if (J.Bool(g, "star")) continue;
                    var video = J.D(g, "video");
                    if (J.Str(video, "status") != "ok") continue;
                    DateTimeOffset t;
                    // A startedAt that can't be parsed exempts the game.
                    if (!DateTimeOffset.TryParse(J.Str(g, "startedAt"), CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out t) || t > limit) continue;
                    string path = J.Str(video, "path");
                    try {
                        if (!string.IsNullOrEmpty(path) && IsVideo(path) && File.Exists(path)) File.Delete(path);
                        // The status changes even when the file was already gone, so the game
                        // isn't reconsidered. If deletion throws, the status stays "ok" and the
                        // next pass retries.
                        video["status"] = "nettoyée"; video["deletedAt"] = Now();
                        Save(g);
                        Log.Write("Nettoyage : vidéo de la game " + id + " supprimée (" + days + " jours).");
                    } catch (Exception e) { Log.Write("Nettoyage de " + id + " impossible : " + e.Message); }
                }
            }
        } catch (Exception e) { Log.Write("Nettoyage : " + e.Message); }
    }
}
