/*
 * Polls a version.json URL for a newer release and, on request, replaces the running exe and
 * restarts. Start runs a background loop: a first check after 20 s, then one every 30 minutes.
 * Check stores a newer manifest in latest, and Status reports it together with state and error.
 * Apply downloads the new exe and verifies its sha256, swaps it in through a ".old" rename, starts
 * the new copy with the old process id, then quits. Every shared field is guarded by Lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// Mise à jour silencieuse : version.json + l'exe.
// Le téléchargement est vérifié par son empreinte avant de remplacer l'exe.
static class Updates
{
    static readonly object Lock = new object();
    static string state = "idle"; // idle | téléchargement | redémarrage | erreur
    /// <summary>
    /// Non-forced checks within 10 minutes of lastCheck are skipped.
    /// </summary>
    static Dictionary<string, object> latest; static string error; static DateTime lastCheck = DateTime.MinValue;

    public static void Start() { new Thread(() => {
        Thread.Sleep(20000);
        while (true) { Check(false); Thread.Sleep(TimeSpan.FromMinutes(30)); }
    }) { IsBackground = true, Name = "maj" }.Start(); }

    static int Compare(string a, string b)
    {
        Func<string, int[]> p = v => ((v ?? "0").Split('.')).Select(x => { int n; return int.TryParse(x, out n) ? n : 0; }).Concat(new int[3]).Take(3).ToArray();
        var x = p(a); var y = p(b);
        for (int i = 0; i < 3; i++) if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        return 0;
    }

    static string Get(string url)
    {
        var r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = "Riftplay/" + Program.Version; r.Timeout = 15000;
        using (var resp = r.GetResponse()) using (var s = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return s.ReadToEnd();
    }

    public static void Check(bool force)
    {
        if (Program.TestMode) return;
        // lastCheck is set before the request, so a failed check also counts toward the 10-minute
        // throttle.
        lock (Lock) { if (!force && (DateTime.UtcNow - lastCheck).TotalMinutes < 10) return; lastCheck = DateTime.UtcNow; }
        try
        {
            var d = J.Obj(Get(Settings.Str("updateUrl") ?? Settings.DefaultUpdateUrl));
            lock (Lock)
            {
                // latest is cleared when the remote version is not newer. Only "idle" and "erreur"
                // are reset here, so a running download or restart keeps its state.
                latest = d != null && Compare(J.Str(d, "version"), Program.Version) > 0 ? d : null;
                if (state == "erreur" || state == "idle") { state = "idle"; error = null; }
            }
        }
        catch (Exception ex) { if (force) lock (Lock) { error = "Vérification impossible : " + ex.Message; } }
    }

    public static Dictionary<string, object> Status()
    {
        lock (Lock) return J.New("current", Program.Version,
            "available", latest == null ? null : J.Str(latest, "version"),
            "notes", latest == null ? null : J.Str(latest, "notes"),
            "state", state, "error", error,
            "canUninstall", Setup.IsStandardInstall);
    }

    // Télécharge, vérifie l'empreinte, remplace l'exe puis redémarre (en mode fond si la
    // fenêtre n'est pas ouverte).
    public static Dictionary<string, object> Apply()
    {
        Dictionary<string, object> upd;
        lock (Lock)
        {
            upd = latest;
            if (upd == null) return J.New("ok", false, "error", "Pas de mise à jour disponible.");
            if (state == "téléchargement") return J.New("ok", false, "error", "Mise à jour déjà en cours.");
            // Setting the state in the same lock as the checks stops two Apply calls from
            // downloading at once.
            state = "téléchargement";
        }
        // Refused during a game, and the state is put back to idle.
        if (Program.Rec.InGame) { lock (Lock) state = "idle"; return J.New("ok", false, "error", "Une game est en cours : réessaie après."); }
        try
        {
            var baseUri = new Uri(Settings.Str("updateUrl") ?? Settings.DefaultUpdateUrl);
            // A relative "url" resolves against the manifest URL, defaulting to Frame.exe beside
            // it. The result must be https on the same host.
            var dlUri = new Uri(baseUri, J.Str(upd, "url") ?? "Frame.exe"); // URL relative au version.json
            if (dlUri.Scheme != "https" || dlUri.Host != baseUri.Host) throw new Exception("adresse de téléchargement refusée.");
            // A missing sha256 becomes an empty string, which no computed hash equals, so the
            // download is rejected.
            string sha = (J.Str(upd, "sha256") ?? "").ToLowerInvariant();
            string dir = Path.Combine(Program.LocalDir, "maj");
            Directory.CreateDirectory(dir);
            string tmp = Path.Combine(dir, "Riftplay.exe");
            var req = (HttpWebRequest)WebRequest.Create(dlUri);
            req.UserAgent = "Riftplay/" + Program.Version; req.Timeout = 30000;
            using (var resp = req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                stream.CopyTo(fs);
            using (var sha256 = SHA256.Create())
            using (var fs = File.OpenRead(tmp))
            {
                string got = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                if (got != sha) throw new Exception("le fichier téléchargé ne correspond pas à l'empreinte annoncée.");
            }
            // The running exe is renamed to ".old" and the new file is copied into its place. If
            // the copy fails, the old exe is moved back. AfterUpdate deletes this same ".old"
            // path.
            string oldPath = Program.ExePath + ".old";
            if (File.Exists(oldPath)) File.Delete(oldPath);
            File.Move(Program.ExePath, oldPath);
            try { File.Copy(tmp, Program.ExePath); }
            catch { File.Delete(Program.ExePath); File.Move(oldPath, Program.ExePath); throw; } // l'ancien exe reprend sa place
            File.Delete(tmp);
            // --fond is added when no window is open. The new process receives this process's id.
            string args = (Wv2.WindowOpen ? "" : "--fond ") + "--apres-maj=" + Process.GetCurrentProcess().Id;
            Process.Start(new ProcessStartInfo(Program.ExePath, args) { UseShellExecute = false });
            Log.Write("Mise à jour vers " + J.Str(upd, "version") + " : redémarrage.");
            // Quitting is delayed 800 ms on another thread so this call can still return its
            // result.
            new Thread(() => { Thread.Sleep(800); Program.RequestQuit(); }) { IsBackground = true }.Start();
            lock (Lock) state = "redémarrage";
            return J.New("ok", true);
        }
        catch (Exception ex)
        {
            lock (Lock) { state = "erreur"; error = "Mise à jour impossible : " + ex.Message; }
            Log.Write(error);
            return J.New("ok", false, "error", error);
        }
    }
}
