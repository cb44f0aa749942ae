using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

// Réglages d'OBS côté disque : l'OBS installé, le mot de passe de son serveur WebSocket,
// le config.json de ce serveur pour le moteur intégré, et le profil et la collection de
// scènes « Riftplay » (enregistrement mp4, replay buffer, scènes « Jeu » et « Écran »).
static class ObsSetup {
    // Fenêtre du jeu League, au format de la capture de jeu d'OBS (titre:classe:exe).
    public const string LeagueWindow = "League of Legends (TM) Client:RiotWindowClass:League of Legends.exe";
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    public static string SystemExe() {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrEmpty(pf)) return null;
        string exe = Path.Combine(pf, "obs-studio", "bin", "64bit", "obs64.exe");
        return File.Exists(exe) ? exe : null;
    }

    // Dossier de configuration de l'OBS en usage : moteur intégré ou OBS installé.
    static string ConfigDir {
        get { return ObsEngine.Active ? ObsEngine.ConfigDir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio"); }
    }
    static string WebsocketFile(string dir) { return Path.Combine(dir, "plugin_config", "obs-websocket", "config.json"); }

    // Mot de passe du serveur WebSocket, lu dans son config.json ; null sans authentification.
    public static string Password() {
        try {
            string f = !string.IsNullOrEmpty(Program.ObsConfigOverride) ? Program.ObsConfigOverride : WebsocketFile(ConfigDir);
            if (!File.Exists(f)) return null;
            var c = J.Obj(File.ReadAllText(f, Encoding.UTF8));
            return J.Bool(c, "auth_required") ? J.Str(c, "server_password") : null;
        } catch (Exception e) { Log.Write("Configuration d'obs-websocket illisible : " + e.Message); return null; }
    }

    // Serveur WebSocket du moteur intégré : ce port, mot de passe aléatoire gardé d'une fois sur l'autre.
    public static void PrepareWebsocket(int port) {
        string f = WebsocketFile(ObsEngine.ConfigDir);
        string pw = File.Exists(f) ? J.Str(J.Obj(File.ReadAllText(f, Encoding.UTF8)), "server_password") : null;
        if (string.IsNullOrEmpty(pw)) {
            const string chars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            pw = new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, J.Write(J.New("alerts_enabled", false, "auth_required", true, "first_load", false,
            "server_enabled", true, "server_password", pw, "server_port", port)), Utf8);
    }

    static Dictionary<string, object> Source(string kind, string name, Dictionary<string, object> settings) {
        return J.New("id", kind, "versioned_id", kind, "name", name, "settings", settings);
    }

    static Dictionary<string, object> Scene(string name, params string[] items) {
        return Source("scene", name, J.New("id_counter", items.Length,
            "items", items.Select((n, i) => (object)J.New("name", n, "id", i + 1, "visible", true)).ToArray()));
    }

    // Profil et collection de scènes « Riftplay » écrits dans le dossier de l'OBS en usage, et choisis.
    public static Dictionary<string, object> Configure() {
        try {
            string dir = ConfigDir;
            string profile = Path.Combine(dir, "basic", "profiles", "Riftplay"), scenes = Path.Combine(dir, "basic", "scenes");
            Directory.CreateDirectory(profile); Directory.CreateDirectory(scenes);
            File.WriteAllText(Path.Combine(profile, "basic.ini"), string.Join("\r\n", new[] {
                "[General]", "Name=Riftplay", "",
                "[Output]", "Mode=Simple", "",
                "[SimpleOutput]", "FilePath=" + Settings.VideosDir, "RecFormat=mp4", "RecFormat2=mp4",
                "RecQuality=" + Settings.Str("quality"), "RecRB=true", "RecRBTime=" + (int)Settings.Num("replaySeconds"), "",
                "[Video]", "FPSType=1", "FPSInt=" + (int)Settings.Num("fps"), "" }), Utf8);

            var game = new List<string> { "Capture du jeu" };
            var sources = new List<object> {
                Source("game_capture", "Capture du jeu", J.New("capture_mode", "window", "window", LeagueWindow)),
                Source("monitor_capture", "Capture de l'écran", J.New())
            };
            // Hors game, pas de fenêtre de jeu à suivre : la scène « Écran » prend tout le son du PC.
            var screen = new List<string> { "Capture de l'écran", "Son du PC" };
            sources.Add(Source("wasapi_output_capture", "Son du PC", J.New("device_id", "default")));
            if (Settings.Str("audioMode") == "pc") game.Add("Son du PC");
            else { game.Add("Son du jeu"); sources.Add(Source("wasapi_process_output_capture", "Son du jeu", J.New("window", LeagueWindow))); }
            if (Settings.Bool("mic")) { game.Add("Micro"); screen.Add("Micro"); sources.Add(Source("wasapi_input_capture", "Micro", J.New("device_id", "default"))); }
            sources.Add(Scene("Jeu", game.ToArray()));
            sources.Add(Scene("Écran", screen.ToArray()));
            File.WriteAllText(Path.Combine(scenes, "Riftplay.json"), J.Write(J.New("name", "Riftplay", "current_scene", "Jeu",
                "current_program_scene", "Jeu", "scene_order", new object[] { J.New("name", "Jeu"), J.New("name", "Écran") },
                "sources", sources.ToArray(), "groups", new object[0])), Utf8);

            // Choix du profil et de la collection : user.ini (OBS 31 et plus) ou global.ini.
            var ini = new[] { "user.ini", "global.ini" }.Select(f => Path.Combine(dir, f)).Where(File.Exists).ToList();
            if (ini.Count == 0) ini.Add(Path.Combine(dir, "global.ini"));
            foreach (string f in ini) SetIni(f, "Basic", "Profile=Riftplay", "ProfileDir=Riftplay", "SceneCollection=Riftplay", "SceneCollectionFile=Riftplay");
            Log.Write("OBS réglé : profil et scènes « Riftplay » dans " + dir);
            return J.New("ok", true, "message", "Profil et scènes « Riftplay » écrits dans " + dir + ".");
        } catch (Exception e) {
            Log.Write("Réglage d'OBS impossible : " + e.Message);
            return J.New("ok", false, "message", "Réglage d'OBS impossible : " + e.Message);
        }
    }

    // Écrit des lignes clé=valeur dans une section d'un fichier .ini, le reste intact.
    static void SetIni(string file, string section, params string[] pairs) {
        var lines = File.Exists(file) ? File.ReadAllLines(file, Encoding.UTF8).ToList() : new List<string>();
        int start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
        if (start < 0) { lines.Add("[" + section + "]"); start = lines.Count - 1; }
        foreach (string p in pairs) {
            string key = p.Substring(0, p.IndexOf('=') + 1);
            int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0) end = lines.Count;
            int i = lines.FindIndex(start + 1, end - start - 1, l => l.StartsWith(key));
            if (i >= 0) lines[i] = p; else lines.Insert(end, p);
        }
        File.WriteAllText(file, string.Join("\r\n", lines) + "\r\n", Utf8);
    }
}
