/*
 * Keeps every persistent setting in one JSON dictionary that is guarded by a single lock and
 * written back to disk after each change. Load starts from the built-in defaults, lays the saved
 * file over them, migrates keys from earlier installs and saves at once. Readers take the lock,
 * read the shared dictionary and fall back to the defaults when a value is missing. Update checks
 * a whole batch against a whitelist and rolls all of it back if any entry fails. Only after the
 * batch is saved and the lock released does it trigger autostart, recorder and hotkey refreshes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// Every piece of persistent state Frame has, in one JSON file. Schema control:
// Update() whitelists keys and validates values; unknown keys are rejected.
internal static class Settings {
    public const string DefaultUpdateUrl = "https://updates.example/version.json";
    private const string PagesUpdateUrl = "https://pages-legacy.example/version.json";
    private const string OldUpdateUrl = "https://worker-legacy.example/version.json";

    /// <summary>
    /// Built from Program.DataDir on every access, so it follows that directory if it changes after
    /// startup.
    /// </summary>
    private static string FilePath { get { return Path.Combine(Program.DataDir, "parametres.json"); } }
    /// <summary>
    /// Guards data for every read and write. Load and rollback replace the whole dictionary, so no
    /// reference to it is handed out unlocked.
    /// </summary>
    private static readonly object Lock = new object();
    private static Dictionary<string, object> data = new Dictionary<string, object>();

    /// <summary>
    /// Whitelists that Update checks the "quality" and "theme" values against.
    /// </summary>
    public static readonly string[] Qualities = new[] { "Small", "HQ" };
    public static readonly string[] Themes = new[] { "riftplay", "skin", "image", "champion" };
    /// <summary>
    /// Accepts 2 to 30 letters or digits, an underscore, then 1 to 3 digits, for example "Abc_12".
    /// Update also allows the empty string as "no skin".
    /// </summary>
    private static readonly Regex SkinRx = new Regex(@"^[A-Za-z0-9]{2,30}_\d{1,3}$");

    // ----- défauts -----
    private static Dictionary<string, object> Defaults() {
        // Defaults() is rebuilt on every call, so the default videos folder reflects whatever
        // exists on disk at that moment.
        string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        // Mode essai : on n'écrit jamais dans le dossier Vidéos de l'utilisateur.
        // Une installation antérieure (Riftplay) est reprise uniquement si le
        // dossier existe déjà.
        string dir = Program.TestMode ? Path.Combine(Program.DataDir, "videos")
            : (Directory.Exists(Path.Combine(videos, "Riftplay"))
                ? Path.Combine(videos, "Riftplay") : Path.Combine(videos, "Frame"));
        // J.New takes alternating key and value arguments. New feature flags and the extra-games
        // switch all start false.
        return J.New(
            "videosDir", dir, "cleanupDays", 30, "autostart", true,
            "obsAuto", true, "obsLaunch", true, "obsMode", "integre",
            "obsPort", 4455, "obsPassword", "", "fps", 120, "quality", "Small",
            "audioMode", "jeu", "mic", true,
            "ignoredModes", new object[] { "PRACTICETOOL", "TUTORIAL", "TFT" },
            "seekBack", 10, "stopDelay", 5, "minFreeGb", 10, "ffmpegOk", false,
            "updateUrl", DefaultUpdateUrl, "theme", "riftplay", "themeSkin", "", "themeImage", "",
            "themeBlur", 14, "themeDim", 68, "themeAccent", true,
            // Nouveautés : rien ne s'active sans un réglage volontaire.
            "featClips", false, "featEdit", false, "featScreen", false,
            "keyRec", "F8", "keyReplay", "End", "replaySeconds", 60,
            // Autres jeux : désactivés par défaut ; gamesOff : jeux coupés un
            // par un ; gamesCustom : programmes ajoutés à la main.
            "featGames", false, "gamesOff", new object[0], "gamesCustom", new object[0],
            // Moments forts : désactivés par défaut.
            "highlightsAuto", false, "highlightsCount", 3, "highlightsFormat", "916", "highlightsMontage", false);
    }

    public static void Load() {
        lock (Lock) {
            // Every key missing from the file keeps its default, so new keys appear without a
            // migration step.
            data = Defaults();
            try {
                if (File.Exists(FilePath)) {
                    var saved = J.Obj(File.ReadAllText(FilePath, Encoding.UTF8));
                    // A parse failure throws before this overlay, leaving pure defaults; the catch
                    // below only logs.
                    if (saved != null) foreach (var kv in saved) data[kv.Key] = kv.Value;
                    // Passage d'une version antérieure : les deux nouveautés
                    // restent allumées.
                    if (saved != null && saved.ContainsKey("videosDir") && !saved.ContainsKey("featClips")) {
                        data["featClips"] = true; data["featEdit"] = true;
                    }
                    // This only runs for a non-empty saved file with no obsMode and outside test
                    // mode. It picks "installe" when ObsSetup.SystemExe() returns non-null,
                    // otherwise "integre".
                    if (saved != null && !saved.ContainsKey("obsMode") && saved.Count > 0 && !Program.TestMode)
                        data["obsMode"] = ObsSetup.SystemExe() != null ? "installe" : "integre";
                    // Les anciennes adresses de mise à jour sont remplacées.
                    if (J.Str(data, "updateUrl") == OldUpdateUrl || J.Str(data, "updateUrl") == PagesUpdateUrl)
                        data["updateUrl"] = DefaultUpdateUrl;
                }
            } catch (Exception e) { Log.Write("parametres.json illisible : " + e.Message); }
            // This runs even when reading failed. The previous file then survives as the .bak copy
            // made by File.Replace.
            SaveLocked(); // crée le fichier au premier démarrage
        }
    }

    /// <summary>
    /// The caller must hold Lock. Writing a .tmp file and then swapping it in means a crash
    /// mid-write never leaves a truncated settings file. Errors are logged, not thrown, so callers
    /// cannot tell that a save failed.
    /// </summary>
    private static void SaveLocked() {
        try {
            Directory.CreateDirectory(Program.DataDir);
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, J.Write(data), new UTF8Encoding(false));
            if (File.Exists(FilePath)) {
                // Swaps the new file in and keeps the old one as parametres.json.bak. The last
                // argument ignores metadata merge errors.
                File.Replace(tmp, FilePath, FilePath + ".bak", true);
            } else {
                File.Move(tmp, FilePath);
            }
        } catch (Exception e) { Log.Write("Enregistrement des réglages impossible : " + e.Message); }
    }

    public static string Str(string key) { lock (Lock) return J.Str(data, key); }
    /// <summary>
    /// If the stored value is missing, J.Num receives the default value as its fallback, and 0 when
    /// no default exists. For example, a missing "fps" yields 120.
    /// </summary>
    public static double Num(string key) { lock (Lock) return J.Num(data, key, J.Num(Defaults(), key, 0)); }
    public static bool Bool(string key) { lock (Lock) return J.Bool(data, key, J.Bool(Defaults(), key, false)); }
    public static string VideosDir { get { return Str("videosDir"); } }
    public static string[] StrList(string key) {
        lock (Lock) return J.List(data, key).OfType<string>().ToArray();
    }
    public static List<KeyValuePair<string, string>> CustomGames() {
        // Entries whose exe fails OtherGames.ValidExe are dropped. A missing name falls back to
        // the exe.
        lock (Lock) return J.List(data, "gamesCustom").OfType<Dictionary<string, object>>()
            .Where(d => OtherGames.ValidExe(J.Str(d, "exe")))
            .Select(d => new KeyValuePair<string, string>(J.Str(d, "exe"), J.Str(d, "name") ?? J.Str(d, "exe"))).ToList();
    }
    public static string[] IgnoredModes {
        // Values are converted with the invariant culture, so non-string entries from the file
        // still come back as text.
        get { lock (Lock) return J.List(data, "ignoredModes").Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray(); }
    }

    // Valeurs pour la fenêtre : jamais le mot de passe.
    public static Dictionary<string, object> Public() {
        lock (Lock) {
            // A copy, so the caller can change it without touching the shared state.
            var d = new Dictionary<string, object>(data);
            d.Remove("obsPassword");
            // The window only learns whether a password exists, through obsPasswordSet.
            d["obsPasswordSet"] = !string.IsNullOrEmpty(J.Str(data, "obsPassword"));
            // Lets the window offer a reset to the default folder.
            d["defaultVideosDir"] = J.Str(Defaults(), "videosDir");
            return d;
        }
    }

    /// Écrit uniquement les clés inscrites dans la liste blanche, avec leurs
    /// types. Renvoie une erreur lisible, ou null si tout est passé.
    public static string Update(Dictionary<string, object> changes) {
        bool autostart = false;
        // Moteur changé : l'état des prises joint à l'ancien n'a plus de sens.
        bool obsChanged = changes.ContainsKey("obsMode") && changes["obsMode"] as string != Str("obsMode");
        // Raccourcis et moteur d'image : touches réenregistrées, capture relancée.
        bool screenRelated = changes.Keys.Any(k => k == "featScreen" || k == "featClips" ||
            k == "keyRec" || k == "keyReplay" || k == "replaySeconds" || k == "obsAuto" || k == "obsMode");
        lock (Lock) {
            // Un réglage refusé annule tout le lot : rien n'est gardé à moitié.
            var before = new Dictionary<string, object>(data);
            bool saved = false;
            try {
            foreach (var ch in changes) {
                object v = ch.Value;
                switch (ch.Key) {
                case "keyRec": case "keyReplay": {
                    string k = ((v as string) ?? "").Trim();
                    uint m, vk;
                    if (!Hotkeys.Parse(k, out m, out vk))
                        return "Touche refusée : prends une touche F1 à F12, Fin, Début, Inser, Pause… ou une combinaison avec Ctrl / Alt.";
                    string other = J.Str(data, ch.Key == "keyRec" ? "keyReplay" : "keyRec");
                    // Case is ignored, so "f8" for one action clashes with "F8" on the other.
                    if (string.Equals(other, k, StringComparison.OrdinalIgnoreCase))
                        return "Cette touche sert déjà à l'autre action.";
                    data[ch.Key] = k;
                    break;
                }
                case "replaySeconds":
                    try {
                        double r = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                        // Only exact values pass, so 45 is refused rather than rounded. The value
                        // is stored as an int.
                        if (r != 30 && r != 60 && r != 120) return "Durée gardée : 30 s, 1 min ou 2 min.";
                        data[ch.Key] = (int)r; break;
                    } catch { return "Durée invalide."; }
                case "videosDir": {
                    string dir = ((v as string) ?? "").Trim();
                    // The folder must be rooted, at least three characters long and free of
                    // invalid path characters, for example "D:\Clips".
                    if (dir.Length < 3 || !System.IO.Path.IsPathRooted(dir) || dir.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                        return "Dossier des vidéos invalide.";
                    try { Directory.CreateDirectory(dir); } catch (Exception e) { return "Impossible de créer ce dossier : " + e.Message; }
                    string full = Path.GetFullPath(dir);
                    // A trailing backslash is trimmed except on a drive root. "D:\Clips\" becomes
                    // "D:\Clips", while "D:\" stays as it is.
                    data[ch.Key] = full == Path.GetPathRoot(full) ? full : full.TrimEnd('\\');
                    break;
                }
                case "cleanupDays": case "seekBack": case "stopDelay": case "obsPort":
                case "fps": case "minFreeGb": case "themeBlur": case "themeDim": case "highlightsCount": {
                    double n;
                    try { n = Convert.ToDouble(v, CultureInfo.InvariantCulture); }
                    catch { return "Valeur invalide pour " + ch.Key + "."; }
                    // fps must be exactly 30, 60 or 120, so 59.6 is refused before any rounding.
                    if (ch.Key == "fps" && n != 30 && n != 60 && n != 120) return "Images par seconde : 30, 60 ou 120.";
                    if (ch.Key == "obsPort" && (n < 1 || n > 65535)) return "Port OBS invalide.";
                    if (ch.Key == "themeBlur" && n > 40) return "Flou : 40 au maximum.";
                    if (ch.Key == "themeDim" && n > 95) return "Assombrissement : 95 % au maximum.";
                    if (ch.Key == "highlightsCount" && (n < 1 || n > 6)) return "Moments forts : de 1 à 6 clips.";
                    // No value may be negative. Every key except obsPort is capped at 3650, and
                    // obsPort has its own 1 to 65535 range above.
                    if (n < 0 || (ch.Key != "obsPort" && n > 3650)) return "Valeur hors limites pour " + ch.Key + ".";
                    // Rounded, so a themeDim of 70.4 is stored as 70.
                    data[ch.Key] = (int)Math.Round(n); break;
                }
                case "autostart": case "obsAuto": case "obsLaunch": case "mic": case "ffmpegOk":
                case "themeAccent": case "featClips": case "featEdit": case "featScreen": case "featGames":
                case "highlightsAuto": case "highlightsMontage":
                    // Only a real bool passes; the strings "true" or 1 are refused.
                    if (!(v is bool)) return "Valeur invalide pour " + ch.Key + ".";
                    // Remembered so that autostart is applied after the lock is released.
                    if (ch.Key == "autostart") autostart = true;
                    data[ch.Key] = v; break;
                case "audioMode":
                    if (v as string != "jeu" && v as string != "pc") return "Mode audio invalide.";
                    data[ch.Key] = v; break;
                case "obsMode":
                    if (v as string != "integre" && v as string != "installe")
                        return "Moteur d'enregistrement invalide.";
                    // Switching engines is refused while the recorder reports a game in progress.
                    if (Program.Rec != null && Program.Rec.InGame)
                        return "Une game est en cours : change de moteur après.";
                    data[ch.Key] = v; break;
                case "quality": if (!Array.Exists(Qualities, q => q == v as string)) return "Qualité invalide."; data[ch.Key] = v; break;
                case "theme": if (!Array.Exists(Themes, t => t == v as string)) return "Thème invalide."; data[ch.Key] = v; break;
                case "highlightsFormat":
                    if (v as string != "916" && v as string != "169") return "Format des moments forts invalide.";
                    data[ch.Key] = v; break;
                case "themeSkin":
                    if (!(v is string) || ((string)v != "" && !SkinRx.IsMatch((string)v))) return "Skin invalide.";
                    data[ch.Key] = v; break;
                case "gamesOff":
                    object[] off = v as object[];
                    // Allows at most 60 entries, and each must be an exe name that
                    // OtherGames.ValidExe accepts.
                    if (off == null || off.Length > 60 || off.Any(o => !OtherGames.ValidExe(o as string)))
                        return "Liste de jeux invalide.";
                    data[ch.Key] = off; break;
                case "gamesCustom":
                    object[] arr = v as object[];
                    if (arr == null || arr.Length > 30) return "Liste de jeux invalide.";
                    var cleaned = new List<object>();
                    foreach (var o in arr) {
                        var d = o as Dictionary<string, object>;
                        string exe = J.Str(d, "exe"), name = (J.Str(d, "name") ?? "").Trim();
                        if (!OtherGames.ValidExe(exe)) return "Programme de jeu invalide.";
                        // A blank name or one longer than 60 characters is replaced by the exe
                        // name.
                        if (name.Length == 0 || name.Length > 60) name = exe;
                        // Each entry is rebuilt with only exe and name, so any extra keys sent by
                        // the window are discarded.
                        cleaned.Add(J.New("exe", exe, "name", name));
                    }
                    data[ch.Key] = cleaned.ToArray(); break;
                case "ignoredModes": {
                    object[] a = v as object[];
                    // Each entry must be a string of at most 40 characters.
                    if (a == null || a.Any(o => !(o is string) || ((string)o).Length > 40)) return "Liste de modes invalide.";
                    data[ch.Key] = a; break;
                }
                // Unknown keys reject the whole batch.
                default: return "Réglage inconnu : " + ch.Key;
                }
            }
            // SaveLocked swallows its own errors, so saved becomes true and the new values stay in
            // memory even if the disk write failed.
            SaveLocked();
            saved = true;
            } finally { if (!saved) data = before; }
        }
        // Démarrage avec Windows : appliqué hors du verrou.
        if (autostart && !Program.TestMode) Setup.ApplyAutostart();
        // Only runs when the requested engine differed from the current one.
        if (obsChanged && Program.Rec != null) Program.Rec.ObsReset();
        if (screenRelated) {
            // Hotkey registration is posted to the UI thread through Tray.OnUi.
            Tray.OnUi(() => Hotkeys.Apply());
            if (Program.Rec != null) Program.Rec.ScreenSettingsChanged();
        }
        return null;
    }

    // Écriture interne (état du premier démarrage), hors de la liste blanche.
    public static void SetInternal(string key, object value) {
        // Skips all validation, so only code-controlled keys and values belong here.
        lock (Lock) { data[key] = value; SaveLocked(); }
    }

    // ----- mot de passe OBS : chiffré DPAPI, utilisateur courant seulement -----
    public static void SetObsPassword(string password) {
        // An empty or null password is stored as "", which ManualObsPassword reads as "none set".
        string enc = "";
        if (!string.IsNullOrEmpty(password)) {
            byte[] bytes = Encoding.UTF8.GetBytes(password);
            // Encryption is tied to the current user account and happens before the lock, so the
            // lock is held only for the write.
            byte[] prot = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            enc = Convert.ToBase64String(prot);
        }
        lock (Lock) { data["obsPassword"] = enc; SaveLocked(); }
    }

    // Mot de passe réglé à la main (null s'il n'y en a pas ou si le
    // déchiffrement échoue). L'obtention automatique passe par ObsSetup.
    public static string ManualObsPassword() {
        string enc = Str("obsPassword");
        if (string.IsNullOrEmpty(enc)) return null;
        try {
            // Any Base64 or decryption failure returns null, for example when the file was copied
            // from another user account.
            byte[] prot = Convert.FromBase64String(enc);
            byte[] bytes = ProtectedData.Unprotect(prot, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        } catch { return null; }
    }
}
