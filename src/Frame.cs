/*
 * Three static helpers support the recorder's input, sounds and capture engine. Hotkeys turns text
 * combos such as "Ctrl+Alt+F10" into Win32 global hotkeys registered on a hidden message window.
 * That window hands each WM_HOTKEY to the thread pool, which toggles recording or saves a replay,
 * and the outcome of each registration is kept for Status. Bips encodes short sine-tone WAV clips
 * in memory once and plays them, ignoring any failure. ObsEngine fetches a portable OBS build on a
 * background thread, checks its SHA-256 against the published digest, unpacks it through a staging
 * folder and writes first-run settings, sharing its progress with Status under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class Hotkeys {
    // Raccourcis globaux : ils marchent même quand le jeu est au premier plan et que l'app n'a pas le focus.

    const int WM_HOTKEY   = 0x0312;
    /// <summary>
    /// Modifier bits are ORed together as RegisterHotKey expects. MOD_NOREPEAT is added only at
    /// registration, so Parse reports just Ctrl, Alt and Shift.
    /// </summary>
    const uint MOD_ALT    = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004,
               MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// The first Apply creates this and it is kept afterwards. WM_HOTKEY is posted to the thread
    /// that created its window, so that thread needs a running message loop.
    /// </summary>
    static Sink sink;
    static readonly object Lock = new object();
    /// <summary>
    /// Holds the last registration outcome per name ("rec", "replay"): null means the key is
    /// registered, and text means it failed. Register and Status both take Lock around it.
    /// </summary>
    static readonly Dictionary<string, string> Errors = new Dictionary<string, string>();

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    // Tout ce qui est utilisable sur un clavier — on ne coince pas l'utilisateur sur trois touches.
    static readonly Dictionary<string, uint> Keys = BuildKeys();
    /// <summary>
    /// Display names used by Label, looked up by the exact spelling of each trimmed part; any part
    /// not listed is shown unchanged.
    /// </summary>
    static readonly Dictionary<string, string> French = new Dictionary<string, string> {
        { "Insert","Inser" }, { "Home","Début" }, { "End","Fin" }, { "PageUp","Page préc." },
        { "PageDown","Page suiv." }, { "Pause","Pause" }, { "ScrollLock","Arrêt défil." },
        { "Shift","Maj" }
    };

    /// <summary>
    /// Maps key names to Windows virtual-key codes, ignoring case. F1–F24 start at 0x70 (F10 → 0x70
    /// + 9 = 0x79), the digit row is 0x30–0x39, the keypad is 0x60–0x69, and each letter's code
    /// equals its uppercase ASCII code.
    /// </summary>
    static Dictionary<string, uint> BuildKeys() {
        var m = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i <= 24; i++) m["F" + i] = (uint)(0x70 + i - 1);
        m["Insert"] = 0x2D; m["Home"] = 0x24; m["End"] = 0x23;
        m["PageUp"] = 0x21; m["PageDown"] = 0x22; m["Pause"] = 0x13; m["ScrollLock"] = 0x91;
        for (int i = 0; i <= 9; i++) { m[i.ToString(System.Globalization.CultureInfo.InvariantCulture)] = (uint)(0x30 + i); m["NumPad" + i] = (uint)(0x60 + i); }
        for (char c = 'A'; c <= 'Z'; c++) m[c.ToString()] = (uint)c;
        return m;
    }

    // « Ctrl+Alt+F10 » → modifieurs + touche. Renvoie false si c'est incompatible avec la saisie.
    public static bool Parse(string combo, out uint mods, out uint vk) {
        mods = 0; vk = 0;
        // Blank input and strings over 40 characters are rejected before splitting.
        if (String.IsNullOrWhiteSpace(combo) || combo.Length > 40) return false;
        var parts = combo.Split('+').Select(p => p.Trim()).ToArray();
        // Every part except the last must be a modifier, and any other word fails the whole combo,
        // including the empty middle part of "Ctrl++F1". For example, "Ctrl+Alt+F10" gives mods =
        // 0x2 | 0x1 = 3 and vk = 0x79.
        for (int i = 0; i < parts.Length - 1; i++) {
            string m = parts[i].ToLowerInvariant();
            if (m == "ctrl") mods |= MOD_CONTROL; else if (m == "alt") mods |= MOD_ALT;
            else if (m == "shift") mods |= MOD_SHIFT; else return false;
        }
        string key = parts[parts.Length - 1];
        if (!Keys.TryGetValue(key, out vk)) return false;
        // Juste « P » tout seul ne peut pas marcher : la touche serait prise dès que tu écris.
        bool printable = key.Length == 1 || key.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase);
        return !printable || (mods & (MOD_CONTROL | MOD_ALT)) != 0;
    }

    /// <summary>
    /// Builds the text shown to the user: "Ctrl+Alt+PageUp" becomes "Ctrl + Alt + Page préc.", and
    /// null or empty gives an empty string.
    /// </summary>
    public static string Label(string combo) {
        if (String.IsNullOrEmpty(combo)) return "";
        return String.Join(" + ", combo.Split('+').Select(p => { string f; return French.TryGetValue(p.Trim(), out f) ? f : p.Trim(); }));
    }

    /// <summary>
    /// Re-registers both hotkeys from the settings. Ids 1 and 2 are freed first so a changed combo
    /// replaces the old one instead of clashing with it. Errors is cleared so stale messages
    /// disappear. When Recorder.ScreenOn is false, no key is registered and Status shows no error.
    /// </summary>
    public static void Apply() {
        try {
            if (sink == null) sink = new Sink();
            UnregisterHotKey(sink.Handle, 1); UnregisterHotKey(sink.Handle, 2);
            lock (Lock) Errors.Clear();
            if (!Recorder.ScreenOn) return;
            Register(1, "rec", Settings.Str("keyRec"));
            Register(2, "replay", Settings.Str("keyReplay"));
        } catch (Exception ex) { Log.Write("Touches : " + ex.Message); }
    }

    /// <summary>
    /// Frees both hotkeys but leaves Errors untouched; a later Apply brings them back. Does nothing
    /// if Apply never created the sink.
    /// </summary>
    public static void Pause() {
        try {
            if (sink == null) return;
            UnregisterHotKey(sink.Handle, 1); UnregisterHotKey(sink.Handle, 2);
        } catch { }
    }

    /// <summary>
    /// Stores the outcome under name. An unparsable combo and a refused registration get different
    /// messages, and success stores null. The id passed here is the value Fire later receives in
    /// WParam.
    /// </summary>
    static void Register(int id, string name, string combo) {
        uint mods, vk; string err = null;
        if (!Parse(combo, out mods, out vk)) {
            err = "Touche invalide.";
        } else if (!RegisterHotKey(sink.Handle, id, mods | MOD_NOREPEAT, vk)) {
            err = "« " + Label(combo) + " » est déjà prise par une autre appli (NVIDIA, Discord ?). Libère-la ou choisis une autre touche.";
        }
        lock (Lock) { Errors[name] = err; }
        Log.Write("Touche « " + Label(combo) + " » (" + (name == "rec" ? "écran" : "dernière minute") + ") : " + (err ?? "prête."));
    }

    /// <summary>
    /// Runs the action on a pool thread so the window procedure returns at once. Exceptions are
    /// logged instead of escaping into the pool, and ids other than 1 and 2 do nothing.
    /// </summary>
    static void Fire(int id) {
        System.Threading.ThreadPool.QueueUserWorkItem(delegate {
            try { if (id == 1) Program.Rec.ScreenToggle(); else if (id == 2) Program.Rec.SaveReplay(); }
            catch (Exception ex) { Log.Write("Touche : " + ex.Message); }
        });
    }

    /// <summary>
    /// Snapshot for the UI: the key text, its translated label and the last error for each action.
    /// A name missing from Errors yields a null error.
    /// </summary>
    public static Dictionary<string, object> Status() {
        string r, p;
        lock (Lock) {
            Errors.TryGetValue("rec", out r); Errors.TryGetValue("replay", out p);
            return J.New(
                "rec", J.New("key", Settings.Str("keyRec"), "label", Label(Settings.Str("keyRec")), "error", r),
                "replay", J.New("key", Settings.Str("keyReplay"), "label", Label(Settings.Str("keyReplay")), "error", p)
            );
        }
    }

    /// <summary>
    /// Hidden window built from default CreateParams, used only as the target of hotkey messages;
    /// every message is still passed on to the base procedure.
    /// </summary>
    sealed class Sink : NativeWindow {
        public Sink() { CreateHandle(new CreateParams()); }
        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_HOTKEY) Hotkeys.Fire(m.WParam.ToInt32());
            base.WndProc(ref m);
        }
    }
}

static class Bips {
    // Bips courts générés en mémoire : montants au départ, descendants à l'arrêt,
    // trois notes pour une sauvegarde. Sons de type « jeu », pas des alertes Windows.
    static System.Media.SoundPlayer Make(double[] freqs, double each) {
        const int rate = 44100;
        int n = (int)(each * rate), gap = (int)(0.025 * rate), total = freqs.Length * (n + gap);
        var ms = new System.IO.MemoryStream();
        var w = new System.IO.BinaryWriter(ms);
        // The RIFF size is the 36 header bytes that follow this field plus the sample data. The
        // fmt chunk declares PCM, one channel, a byte rate of rate × 2 and a block align of 2.
        w.Write("RIFF".ToCharArray()); w.Write(36 + total * 2); w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(total * 2);
        foreach (double f in freqs) {
            for (int i = 0; i < n; i++) {
                // Linear ramp over rate × 0.006 ≈ 264.6 samples at both ends of every note; peak
                // amplitude is 0.28 × 32767 ≈ 9175.
                double env = Math.Min(1.0, Math.Min(i, n - i) / (rate * 0.006));   // attaque/fin douces
                w.Write((short)(Math.Sin(2 * Math.PI * f * i / rate) * env * 0.28 * 32767));
            }
            for (int i = 0; i < gap; i++) w.Write((short)0);
        }
        // Rewinds so the player reads from the header. A failed Load is ignored here, and Play
        // swallows any error it raises.
        w.Flush(); ms.Position = 0;
        var p = new System.Media.SoundPlayer(ms);
        try { p.Load(); } catch { }
        return p;
    }
    /// <summary>
    /// Built once when Bips is first used, so each Play reuses an already encoded clip.
    /// </summary>
    public static readonly System.Media.SoundPlayer Start = Make(new[] { 660.0, 990.0 }, 0.080);
    public static readonly System.Media.SoundPlayer Stop  = Make(new[] { 990.0, 660.0 }, 0.080);
    public static readonly System.Media.SoundPlayer Saved = Make(new[] { 880.0, 1320.0, 1760.0 }, 0.060);
    // « Impossible » : ton bas et en double.
    public static readonly System.Media.SoundPlayer No    = Make(new[] { 233.0, 233.0 }, 0.110);
    public static void Play(System.Media.SoundPlayer p) { try { p.Play(); } catch { } }
}

static class ObsEngine {
    // OBS sert de moteur d'enregistrement à RiftPlay en mode « Moteur intégré » : capture dans un
    // processus à part, pendant que RiftPlay reste réactif. Téléchargé depuis GitHub, vérifié par
    // son empreinte SHA-256, installé en portable et piloté en local via obs-websocket.
    // Rien n'est réintégré dans l'exe.

    const string ReleasesUrl = "https://api.github.com/repos/obsproject/obs-studio/releases?per_page=10";
    /// <summary>
    /// Local port handed to ObsSetup.PrepareWebsocket.
    /// </summary>
    public const int Port = 4466;
    /// <summary>
    /// Matches asset names of the form OBS-Studio-X.Y[.Z]-Windows-x64.zip; group 1 captures the
    /// version later written to VersionFile.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex AssetRx =
        new System.Text.RegularExpressions.Regex(@"^OBS-Studio-(\d+\.\d+(\.\d+)?)-Windows-x64\.zip$");
    static readonly object Lock = new object();
    /// <summary>
    /// Progress shared between the worker thread and Status, always read and written under Lock.
    /// state moves from "idle" to "téléchargement", then to "ok" or "erreur". step names the
    /// current phase, and bytes/total track the download.
    /// </summary>
    static string state = "idle", step, error;
    static long bytes, total;

    public static string Dir { get { return System.IO.Path.Combine(Program.LocalDir, "obs"); } }
    public static string Exe { get { return System.IO.Path.Combine(Dir, @"bin\64bit\obs64.exe"); } }
    public static string ConfigDir { get { return System.IO.Path.Combine(Dir, @"config\obs-studio"); } }
    static string VersionFile { get { return System.IO.Path.Combine(Dir, "version-riftplay.txt"); } }
    public static bool Installed { get { return System.IO.File.Exists(Exe); } }
    public static bool Active { get { return Settings.Str("obsMode") == "integre"; } }
    /// <summary>
    /// Reads the saved version text on every call; returns null when the file is missing or
    /// unreadable.
    /// </summary>
    public static string Version { get { try { return System.IO.File.Exists(VersionFile) ? System.IO.File.ReadAllText(VersionFile).Trim() : null; } catch { return null; } } }

    public static Dictionary<string, object> Status() {
        lock (Lock) return J.New("active", Active, "installed", Installed, "version", Version, "state", state,
            "step", step, "bytes", bytes, "total", total, "error", error);
    }

    /// <summary>
    /// Starts at most one worker: the check and the state change happen under the same lock, so a
    /// second call during a download returns. Resetting the counters and error here lets Status
    /// show the new run straight away.
    /// </summary>
    public static void StartDownload() {
        lock (Lock) { if (state == "téléchargement") return; state = "téléchargement"; step = "recherche"; bytes = total = 0; error = null; }
        new System.Threading.Thread(Run) { IsBackground = true, Name = "moteur-obs" }.Start();
    }

    /// <summary>
    /// Shared request settings: 30 s for the response and 120 s per read or write, so a stalled
    /// download fails instead of blocking the worker.
    /// </summary>
    static System.Net.HttpWebRequest Request(string url) {
        var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        r.UserAgent = "Riftplay/" + Program.Version;
        r.Timeout = 30000; r.ReadWriteTimeout = 120000;
        return r;
    }

    /// <summary>
    /// Worker body. It downloads only when obs64.exe is absent, but always rewrites the portable
    /// settings and runs ObsSetup.Configure, which must report ok. Any failure deletes the partial
    /// archive and leaves state "erreur" with the message for Status.
    /// </summary>
    static void Run() {
        string work = System.IO.Path.Combine(Program.LocalDir, "obs-telechargement.zip.part");
        try {
            if (!Installed) Download(work);
            lock (Lock) step = "réglage";
            Prepare();
            var r = ObsSetup.Configure();
            if (!J.Bool(r, "ok", false)) throw new Exception(J.Str(r, "message") ?? "réglage impossible.");
            lock (Lock) { state = "ok"; step = null; }
            Log.Write("Moteur d'enregistrement prêt (OBS " + Version + ").");
        } catch (Exception ex) {
            try { System.IO.File.Delete(work); } catch { }
            lock (Lock) { state = "erreur"; step = null; error = "Préparation du moteur d'enregistrement impossible : " + ex.Message; }
            Log.Write(error);
        }
    }

    /// <summary>
    /// Takes the first release in the API list that is neither a prerelease nor a draft and has a
    /// Windows x64 zip. Its URL must point under the project's release download path, and its
    /// digest must be "sha256:" plus 64 hex characters, or nothing is downloaded.
    /// </summary>
    static void Download(string zip) {
        string body;
        var rq = Request(ReleasesUrl);
        rq.Accept = "application/vnd.github+json";
        using (var res = rq.GetResponse())
        using (var r = new System.IO.StreamReader(res.GetResponseStream(), System.Text.Encoding.UTF8)) body = r.ReadToEnd();
        string url = null, digest = null, ver = null;
        foreach (var rel in J.Read(body) as object[] ?? new object[0]) {
            var release = rel as Dictionary<string, object>;
            if (release == null || J.Bool(release, "prerelease", false) || J.Bool(release, "draft", false)) continue;
            var asset = J.List(release, "assets").OfType<Dictionary<string, object>>()
                .FirstOrDefault(a => AssetRx.IsMatch(J.Str(a, "name") ?? ""));
            if (asset == null) continue;
            url = J.Str(asset, "browser_download_url"); digest = J.Str(asset, "digest");
            ver = AssetRx.Match(J.Str(asset, "name")).Groups[1].Value; break;
        }
        if (url == null || !url.StartsWith("https://github.com/obsproject/obs-studio/releases/download/"))
            throw new Exception("version Windows d'OBS introuvable sur GitHub.");
        string hash = digest != null && digest.StartsWith("sha256:") ? digest.Substring(7).ToLowerInvariant() : null;
        if (hash == null || !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[0-9a-f]{64}$"))
            throw new Exception("empreinte officielle d'OBS absente.");

        lock (Lock) step = "téléchargement";
        System.IO.Directory.CreateDirectory(Program.LocalDir);
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            using (var res = (System.Net.HttpWebResponse)Request(url).GetResponse())
            using (var input = res.GetResponseStream())
            using (var output = new System.IO.FileStream(zip, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                // ContentLength is -1 when the server sends no length, so total can stay unknown
                // while bytes still counts up.
                lock (Lock) { bytes = 0; total = res.ContentLength; }
                var buf = new byte[262144]; int n;
                // Each chunk is written and hashed in the same pass, so the file is never read
                // back for verification.
                while ((n = input.Read(buf, 0, buf.Length)) > 0) { output.Write(buf, 0, n); sha.TransformBlock(buf, 0, n, null, 0); lock (Lock) bytes += n; }
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            // Compares the lowercase hex of the computed hash with the published digest. On a
            // mismatch, the exception reaches Run, which deletes the archive.
            if (BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != hash)
                throw new Exception("le fichier téléchargé ne correspond pas à l'empreinte officielle d'OBS.");
        }

        lock (Lock) step = "installation";
        // Unpacks into Dir + ".tmp" first, so an existing installation stays intact until
        // extraction has finished.
        string stage = Dir + ".tmp";
        if (System.IO.Directory.Exists(stage)) System.IO.Directory.Delete(stage, true);
        System.IO.Directory.CreateDirectory(stage);
        string stageRoot = System.IO.Path.GetFullPath(stage) + System.IO.Path.DirectorySeparatorChar;
        using (var f = System.IO.File.OpenRead(zip))
        using (var z = new System.IO.Compression.ZipArchive(f, System.IO.Compression.ZipArchiveMode.Read)) {
            // The archive's top folder is taken from the path of obs64.exe. Stripping that prefix
            // from every entry puts the result at Dir\bin\64bit\obs64.exe whatever the root folder
            // is called.
            var root = z.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/').EndsWith("bin/64bit/obs64.exe", StringComparison.OrdinalIgnoreCase));
            if (root == null) throw new Exception("obs64.exe absent de l'archive.");
            string prefix = root.FullName.Replace('\\', '/'); prefix = prefix.Substring(0, prefix.Length - "bin/64bit/obs64.exe".Length);
            foreach (var e in z.Entries) {
                var name = e.FullName.Replace('\\', '/');
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                string rel = name.Substring(prefix.Length); if (rel.Length == 0) continue;
                string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(stage, rel.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                if (!target.StartsWith(stageRoot, StringComparison.OrdinalIgnoreCase)) continue;   // zip ne doit pas s'échapper
                // Names ending in "/" are directory entries and carry no data.
                if (name.EndsWith("/")) { System.IO.Directory.CreateDirectory(target); continue; }
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                using (var i = e.Open()) using (var o = new System.IO.FileStream(target, System.IO.FileMode.Create, System.IO.FileAccess.Write)) i.CopyTo(o);
            }
        }
        System.IO.File.Delete(zip);
        // Ancienne installation remplacée, mais on garde les réglages générés par RiftPlay.
        if (System.IO.Directory.Exists(Dir)) {
            // The old config folder moves into the new tree only if the archive brought none. Then
            // the old install is deleted and the staged one takes its place.
            string kept = System.IO.Path.Combine(Dir, "config");
            if (System.IO.Directory.Exists(kept) && !System.IO.Directory.Exists(System.IO.Path.Combine(stage, "config")))
                System.IO.Directory.Move(kept, System.IO.Path.Combine(stage, "config"));
            System.IO.Directory.Delete(Dir, true);
        }
        System.IO.Directory.Move(stage, Dir);
        // Written without a BOM, so Version reads back exactly the captured version text.
        System.IO.File.WriteAllText(VersionFile, ver, new System.Text.UTF8Encoding(false));
        Log.Write("OBS " + ver + " portable téléchargé et vérifié (SHA-256 " + hash + ").");
    }

    /// <summary>
    /// Needs Dir to exist, because the portable marker file is written straight into it.
    /// </summary>
    public static void Prepare() {
        // Portable : tout reste dans le dossier.
        System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, "portable_mode.txt"), "", new System.Text.UTF8Encoding(false));
        System.IO.Directory.CreateDirectory(ConfigDir);
        // LastVersion packs major<<24 | minor<<16 | patch, and padding with three zeros keeps
        // parts[1] and parts[2] defined for short strings. "31.1" gives 520093696 + 65536 =
        // 520159232; with no version file, "33.0.0" gives 553648128.
        string verStr = Version ?? "33.0.0";
        var parts = verStr.Split('.').Select(p => { int n; return Int32.TryParse(p, out n) ? n : 0; }).Concat(new[] { 0, 0, 0 }).ToArray();
        long last = ((long)parts[0] << 24) | ((long)parts[1] << 16) | (long)parts[2];
        // Réglages initiaux d'OBS : on évite les popups de première exécution/mise à jour.
        string ini = "[General]\r\nFirstRun=true\r\nLastVersion=" + last.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                     "\r\nEnableAutoUpdates=false\r\nInfoIncrement=-1\r\n" +
                     "\r\n[BasicWindow]\r\nSysTrayEnabled=true\r\nSysTrayWhenStarted=true\r\nSysTrayMinimizeToTray=true" +
                     "\r\nWarnBeforeStartingRecord=false\r\nWarnBeforeStoppingRecord=false\r\nRecordWhenStreaming=false\r\n";
        // Existing global.ini and user.ini files are left alone, so later runs never overwrite
        // settings already present.
        foreach (var f in new[] { "global.ini", "user.ini" }) {
            string path = System.IO.Path.Combine(ConfigDir, f);
            if (!System.IO.File.Exists(path)) System.IO.File.WriteAllText(path, ini, new System.Text.UTF8Encoding(false));
        }
        ObsSetup.PrepareWebsocket(Port);
    }
}
