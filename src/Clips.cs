/*
 * Cuts game videos into MP4 clips with ffmpeg on background threads and tracks each cut as a
 * ClipJob in a shared table that the page polls through JobStatus. ffmpeg itself is fetched on
 * request by StartDownload: Download looks up the release asset, streams the zip while hashing it,
 * checks the SHA-256 digest against the published one, and extracts only ffmpeg.exe. A job is
 * registered by Add and executed by Run; its work writes a .part file through Exec, and Finish
 * renames that file and appends the clip to the game. One Lock guards both the download progress
 * fields and the job table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Tâche de découpe : suivie par /api/clip/etat jusqu'au clip ajouté à la game.
class ClipJob { public string Id, Game, Path, State, Error; public double Progress; public int Clip = -1; }

// Clips : découpe de la vidéo d'une game avec ffmpeg, en tâche de fond, vers <vidéos>\Clips\.
// ffmpeg (build Windows x64 de BtbN sur GitHub) est téléchargé au premier usage et
// contrôlé par l'empreinte SHA-256 publiée avec l'archive. Une seule table de tâches et
// un seul lanceur de ffmpeg, partagés avec les moments forts et les outils d'Edit.
static class Clips
{
    const string ReleaseUrl = "https://api.github.com/repos/BtbN/FFmpeg-Builds/releases/tags/latest";
    const string AssetName = "ffmpeg-master-latest-win64-gpl.zip";
    // Réencodage commun : H.264 + AAC, lisible partout ; -f mp4 car on écrit dans un .part.
    internal const string Encode = "-c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p -c:a aac -b:a 160k -movflags +faststart -f mp4";
    /// <summary>
    /// Guards state, error, bytes, total and Jobs; Run and JobStatus also take it when writing or
    /// reading a job's state.
    /// </summary>
    static readonly object Lock = new object();
    /// <summary>
    /// Keyed by the 12-character id from Add; Run does not remove entries, so a finished job's
    /// final state stays readable.
    /// </summary>
    static readonly Dictionary<string, ClipJob> Jobs = new Dictionary<string, ClipJob>();
    /// <summary>
    /// Download progress: state moves from idle to téléchargement, then to ok or erreur; total
    /// comes from the response ContentLength, which is -1 when the server sends none.
    /// </summary>
    static string state = "idle", error; static long bytes, total;

    public static string Exe { get { return Path.Combine(Program.LocalDir, "ffmpeg", "ffmpeg.exe"); } }
    /// <summary>
    /// Download extracts to a .tmp file and only then moves it to Exe, so a half-written extraction
    /// does not count as installed.
    /// </summary>
    public static bool Installed { get { return File.Exists(Exe); } }
    public static string Dir { get { return Path.Combine(Settings.VideosDir, "Clips"); } }

    public static Dictionary<string, object> Status()
    {
        lock (Lock) return J.New("installed", Installed, "state", state, "bytes", bytes, "total", total, "error", error);
    }

    public static void StartDownload()
    {
        lock (Lock)
        {
            // Check and set happen under one lock, so two quick requests start at most one thread;
            // after an erreur state a new call retries.
            if (Installed || state == "téléchargement") return;
            state = "téléchargement"; bytes = total = 0; error = null;
        }
        new Thread(Download) { IsBackground = true, Name = "ffmpeg" }.Start();
    }

    static HttpWebRequest Request(string url)
    {
        var r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = "Riftplay/" + Program.Version; r.Timeout = 30000; r.ReadWriteTimeout = 120000;
        return r;
    }

    static void Download()
    {
        string zip = Path.Combine(Path.GetDirectoryName(Exe), "ffmpeg.zip.part"), tmp = Exe + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Exe));
            string json;
            var req = Request(ReleaseUrl); req.Accept = "application/vnd.github+json";
            using (var resp = req.GetResponse()) using (var s = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) json = s.ReadToEnd();
            // The first asset whose name equals AssetName is kept; if none matches, asset is null
            // and J.Str gives null for both url and digest.
            var asset = J.List(J.Obj(json), "assets").OfType<Dictionary<string, object>>().FirstOrDefault(a => J.Str(a, "name") == AssetName);
            string url = J.Str(asset, "browser_download_url"), digest = J.Str(asset, "digest");
            // The download URL must start with the expected releases prefix, otherwise nothing is
            // fetched.
            if (url == null || !url.StartsWith("https://github.com/BtbN/FFmpeg-Builds/releases/download/")) throw new Exception("version Windows de ffmpeg introuvable sur GitHub.");
            // The digest must read sha256: followed by hex; the prefix is dropped and the rest
            // lowercased to match the computed form, and anything other than exactly 64 hex
            // characters stops the download.
            string hash = digest != null && digest.StartsWith("sha256:") ? digest.Substring(7).ToLowerInvariant() : null;
            if (hash == null || !Regex.IsMatch(hash, "^[0-9a-f]{64}$")) throw new Exception("empreinte officielle de ffmpeg absente.");
            using (var sha = SHA256.Create())
            {
                using (var resp = (HttpWebResponse)Request(url).GetResponse())
                using (var src = resp.GetResponseStream())
                using (var dst = new FileStream(zip, FileMode.Create, FileAccess.Write))
                {
                    lock (Lock) { bytes = 0; total = resp.ContentLength; }
                    byte[] buf = new byte[262144]; int n;
                    // Each chunk is written to disk and fed to the hash in the same pass, so the
                    // archive is read only once.
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) { dst.Write(buf, 0, n); sha.TransformBlock(buf, 0, n, null, 0); lock (Lock) bytes += n; }
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                if (BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != hash)
                    throw new Exception("le fichier téléchargé ne correspond pas à l'empreinte officielle.");
            }
            // Seul ffmpeg.exe (build statique) est gardé ; écrit à côté puis renommé.
            using (var z = new ZipArchive(new FileStream(zip, FileMode.Open, FileAccess.Read), ZipArchiveMode.Read))
            {
                // Separators are normalised to / and the match ignores case, so any entry path
                // ending in bin/ffmpeg.exe qualifies; the first one wins.
                var e = z.Entries.FirstOrDefault(x => x.FullName.Replace('\\', '/').EndsWith("bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase));
                if (e == null) throw new Exception("ffmpeg.exe absent de l'archive.");
                using (var s = e.Open()) using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write)) s.CopyTo(f);
            }
            File.Move(tmp, Exe);
            File.Delete(zip);
            lock (Lock) state = "ok";
            Log.Write("ffmpeg téléchargé et vérifié (SHA-256 " + hash + ").");
        }
        catch (Exception ex)
        {
            // Cleanup swallows its own errors so that the original failure is the one reported.
            try { File.Delete(zip); } catch { }
            try { File.Delete(tmp); } catch { }
            lock (Lock) { state = "erreur"; error = "Téléchargement de ffmpeg impossible : " + ex.Message; }
            Log.Write(error);
        }
    }

    // Un clip demandé par la page : {id, start, end, title} en secondes de la vidéo.
    public static string Start(Dictionary<string, object> o, out string error)
    {
        string id = J.Str(o, "id");
        double start = J.Num(o, "start", -1), end = J.Num(o, "end", -1);
        bool known = Games.Load(id) != null;
        string video = known ? Games.VideoPath(id) : null;
        // Checks run in order and the first failure becomes the message; missing times default to
        // -1 and fail, and start 12 with end 12 fails because the end must be strictly later.
        error = !known ? "Game introuvable."
            : video == null ? "La vidéo de cette game est introuvable."
            : !Installed ? "ffmpeg n'est pas encore téléchargé."
            : start < 0 || end <= start ? "Début et fin du clip invalides : la fin doit venir après le début." : null;
        if (error != null) return null;
        string title = (J.Str(o, "title") ?? "").Trim();
        var job = new ClipJob();
        // A blank title falls back to Clip; the job id is returned at once while Cut runs on its
        // own thread.
        return Launch(job, id, () => Cut(job, video, start, end, title.Length > 0 ? title : "Clip", null));
    }

    // ----- tâches (aussi pour Highlights et Edit) -----

    internal static ClipJob Add(ClipJob job, string id)
    {
        job.Id = Guid.NewGuid().ToString("N").Substring(0, 12); job.Game = id; job.State = "en cours";
        lock (Lock) Jobs[job.Id] = job;
        return job;
    }

    internal static void Run(ClipJob job, Action work)
    {
        // Progress is set to 1 only after the work returns, since Exec caps it at 0.99.
        try { work(); lock (Lock) { job.State = "ok"; job.Progress = 1; } }
        catch (Exception e)
        {
            lock (Lock) { job.State = "erreur"; job.Error = e.Message; }
            // Path is set once the output name is chosen, so a failure before that leaves no .part
            // to delete.
            if (job.Path != null) try { File.Delete(job.Path + ".part"); } catch { }
            Log.Write("Tâche de clip " + job.Id + " (" + job.Game + ") en erreur : " + e.Message);
        }
    }

    internal static string Launch(ClipJob job, string id, Action work)
    {
        Add(job, id);
        new Thread(() => Run(job, work)) { IsBackground = true, Name = "clip" }.Start();
        return job.Id;
    }

    /// <summary>
    /// Invariant culture and at most three decimals, so ffmpeg gets a dot: 12.3456 gives 12.346 and
    /// 5 gives 5.
    /// </summary>
    internal static string Sec(double s) { return s.ToString("0.###", CultureInfo.InvariantCulture); }
    internal static string Q(string path) { return "\"" + path + "\""; }

    // Nouveau fichier de clip, unique, dans le dossier des clips.
    internal static string NewFile(string id)
    {
        Directory.CreateDirectory(Dir);
        return Path.Combine(Dir, id + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".mp4");
    }

    // Coupe [start, end] de la vidéo, réencodée (vf : filtre vidéo en plus, ex. recadrage).
    internal static void Cut(ClipJob job, string video, double start, double end, string title, string vf)
    {
        string file = job.Path = NewFile(job.Game);
        // -ss placed before -i seeks the input and -t takes the length: start 90 and end 105 cut
        // 15 seconds, the same length used for progress.
        Exec(Exe, "-ss " + Sec(start) + " -i " + Q(video) + " -t " + Sec(end - start) + (vf == null ? "" : " -vf " + Q(vf))
            + " " + Encode + " " + Q(file + ".part"), job, end - start);
        Finish(job, file, J.New("t", start, "duration", end - start, "title", title));
    }

    // Le .part devient le clip, ajouté à la game ; job.Clip = son numéro.
    internal static void Finish(ClipJob job, string file, Dictionary<string, object> clip)
    {
        File.Move(file + ".part", file);
        clip["path"] = file; clip["createdAt"] = Games.Now();
        // Load, AddClip and the count run under Games.Lock so no other writer slips a clip in
        // between; a game with 3 clips gives job.Clip = 3.
        lock (Games.Lock)
        {
            if (Games.Load(job.Game) == null) throw new Exception("la game a été supprimée entre-temps.");
            Games.AddClip(job.Game, clip);
            job.Clip = J.List(Games.Load(job.Game), "clips").Count - 1;
        }
        Log.Write("Clip " + job.Clip + " ajouté à " + job.Game + " : " + file);
    }

    // Lance un outil (ffmpeg, whisper) et attend sa fin. Avec job : -progress de ffmpeg
    // sur la sortie standard, rapporté à la longueur attendue.
    internal static void Exec(string exe, string args, ClipJob job = null, double length = 0)
    {
        // Only runs with a job get these flags: -y overwrites, and -progress pipe:1 writes
        // key=value lines to stdout for the loop below.
        if (job != null) args = "-y -hide_banner -loglevel error -nostats -progress pipe:1 " + args;
        var psi = new ProcessStartInfo(exe, args)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        var err = new StringBuilder();
        using (var p = Process.Start(psi))
        {
            // Stderr is collected asynchronously while stdout is read on this thread, so neither
            // pipe fills up and stalls the tool.
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            string line; long us;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                // Both out_time_us and out_time_ms values are treated as microseconds: 15000000
                // over a 30-second length gives 0.5.
                var m = Regex.Match(line, @"^out_time_(?:us|ms)=(\d+)");
                if (job != null && length > 0 && m.Success && long.TryParse(m.Groups[1].Value, out us))
                    job.Progress = Math.Min(0.99, us / 1e6 / length);
            }
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                // Only the last stderr line goes into the message; with no stderr output the
                // detail is empty.
                string last; lock (err) last = err.ToString().Trim().Split('\n').Last().Trim();
                throw new Exception(Path.GetFileNameWithoutExtension(exe) + " a échoué (code " + p.ExitCode + ") : " + last);
            }
        }
    }

    public static Dictionary<string, object> JobStatus(string job)
    {
        ClipJob j;
        lock (Lock)
        {
            if (job == null || !Jobs.TryGetValue(job, out j)) return J.New("error", "Tâche inconnue.");
            var d = J.New("state", j.State, "progress", Math.Round(j.Progress, 3), "error", j.Error, "game", j.Game, "clip", j.Clip);
            var e = j as EditJob;
            // Edit jobs add the tool kind, current step, note and subtitle lines for the page.
            if (e != null) { d["kind"] = e.Kind; d["step"] = e.Step; d["note"] = e.Note; d["subs"] = e.Subs; }
            return d;
        }
    }

    // Au démarrage : les .part laissés par une découpe interrompue.
    public static void CleanTemp()
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            // Each file is deleted separately, so one locked file does not stop the rest.
            foreach (string f in Directory.GetFiles(Dir, "*.part"))
                try { File.Delete(f); } catch (Exception e) { Log.Write("Fichier temporaire non supprimé (" + f + ") : " + e.Message); }
        }
        catch (Exception e) { Log.Write("Nettoyage des clips : " + e.Message); }
    }
}
