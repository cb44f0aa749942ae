/*
 * Downloads the whisper.cpp command-line engine and its model into a "whisper" folder under
 * Program.LocalDir on a background thread. Progress lives in static fields guarded by one lock.
 * StartDownload switches the state to "téléchargement" and starts Download. Download finds the
 * Windows build in the GitHub releases, fetches it checked against its published SHA-256 and
 * extracts the needed files, then fetches the model checked against a fixed hash. Status gives
 * pollers a snapshot, and the state ends as "ok" or "erreur" with a message. The file also
 * declares EditJob, a ClipJob carrying clip-editing fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Tâche d'édition d'un clip (outils du menu des clips).
class EditJob : ClipJob { public string Kind, Step, Note; public object[] Segments; public Dictionary<string, object> Subs; }

// Sous-titres automatiques : whisper.cpp (moteur libre) et son modèle large-v3-turbo
// téléchargés au premier usage. SHA-256 contrôlés pour les deux.
static class Speech
{
    const string ModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo-q5_0.bin";
    const string ModelSha = "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2";
    const string ReleasesUrl = "https://api.github.com/repos/ggml-org/whisper.cpp/releases?per_page=15";
    // On lit les dernières releases pour trouver l'archive Windows x64 (BLAS de préférence),
    // vérifiée par l'empreinte SHA-256 publiée avec elle.
    static readonly string[] Assets = { "whisper-blas-bin-x64.zip", "whisper-bin-x64.zip" };
    public const string ModelName = "ggml-large-v3-turbo-q5_0.bin";
    static readonly object Lock = new object();
    /// <summary>
    /// Shared between the download thread and Status; every read and write of these fields happens
    /// under Lock.
    /// </summary>
    static string state = "idle", phase, error; static long bytes, total;

    public static string Dir { get { return Path.Combine(Program.LocalDir, "whisper"); } }
    public static string Exe { get { return Path.Combine(Dir, "whisper-cli.exe"); } }
    public static string Model { get { return Path.Combine(Dir, ModelName); } }
    /// <summary>
    /// True only when both files exist. After a partial earlier download, Download fetches only the
    /// missing one.
    /// </summary>
    public static bool Installed { get { return File.Exists(Exe) && File.Exists(Model); } }

    public static Dictionary<string, object> Status()
    {
        lock (Lock) return J.New("installed", Installed, "state", state, "phase", phase, "bytes", bytes, "total", total, "error", error);
    }

    public static void StartDownload()
    {
        lock (Lock)
        {
            // Blocks a second thread while one is running. After "erreur", a new call clears the
            // error and retries.
            if (Installed || state == "téléchargement") return;
            state = "téléchargement"; phase = "moteur"; bytes = total = 0; error = null;
        }
        new Thread(Download) { IsBackground = true, Name = "whisper" }.Start();
    }

    static HttpWebRequest Request(string url)
    {
        var r = (HttpWebRequest)WebRequest.Create(url);
        // Timeout covers getting the response and ReadWriteTimeout covers each read, so a stalled
        // transfer throws instead of hanging.
        r.UserAgent = "Riftplay/" + Program.Version; r.Timeout = 30000; r.ReadWriteTimeout = 120000;
        return r;
    }

    static void Fetch(string url, string file, string expectedSha)
    {
        // The hash is computed while writing, so the file is not read a second time. total takes
        // ContentLength, which is -1 when the server sends no length.
        using (var sha = SHA256.Create())
        using (var resp = (HttpWebResponse)Request(url).GetResponse())
        using (var src = resp.GetResponseStream())
        using (var dst = new FileStream(file, FileMode.Create, FileAccess.Write))
        {
            lock (Lock) { bytes = 0; total = resp.ContentLength; }
            byte[] buf = new byte[262144]; int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
                sha.TransformBlock(buf, 0, n, null, 0);
                lock (Lock) bytes += n;
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            string got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            // On a mismatch the .part file stays on disk; Download's catch deletes it.
            if (expectedSha != null && got != expectedSha) throw new Exception("le fichier téléchargé ne correspond pas à l'empreinte officielle.");
        }
    }

    static void Download()
    {
        string zipPart = Path.Combine(Dir, "whisper.zip.part");
        // Downloads go to ".part" names, so Installed never sees an incomplete file. The model is
        // moved to its final name only after its hash passes.
        string modelPart = Model + ".part";
        try
        {
            Directory.CreateDirectory(Dir);
            if (!File.Exists(Exe))
            {
                // 1) URL du binaire : dernière release Windows x64 publiée par whisper.cpp.
                string json;
                {
                    var req = Request(ReleasesUrl); req.Accept = "application/vnd.github+json";
                    using (var resp = req.GetResponse()) using (var s = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) json = s.ReadToEnd();
                }
                string url = null, digest = null, tag = null;
                // Releases are scanned in the order returned, and within each release the names in
                // Assets are tried in order. The first release that has either archive wins: if it
                // only has whisper-bin-x64.zip, that one is used even if an older release has the
                // BLAS build.
                foreach (var rel in ((J.Read(json) as object[]) ?? new object[0]).OfType<Dictionary<string, object>>())
                {
                    foreach (string wanted in Assets)
                    {
                        var asset = J.List(rel, "assets").OfType<Dictionary<string, object>>().FirstOrDefault(a => J.Str(a, "name") == wanted);
                        if (asset != null) { url = J.Str(asset, "browser_download_url"); digest = J.Str(asset, "digest"); tag = J.Str(rel, "tag_name"); break; }
                    }
                    if (url != null) break;
                }
                // The URL must lie under that repository's release-download path. The digest must
                // be "sha256:" followed by 64 lowercase hex digits once lowercased.
                if (url == null || !url.StartsWith("https://github.com/ggml-org/whisper.cpp/releases/download/")) throw new Exception("binaire Windows de whisper.cpp introuvable sur GitHub.");
                string sha = digest != null && digest.StartsWith("sha256:") ? digest.Substring(7).ToLowerInvariant() : null;
                if (sha == null || !Regex.IsMatch(sha, "^[0-9a-f]{64}$")) throw new Exception("empreinte du binaire whisper.cpp absente.");
                Fetch(url, zipPart, sha);
                // 2) Extraction de l'exe et des DLL nécessaires.
                using (var z = new ZipArchive(new FileStream(zipPart, FileMode.Open, FileAccess.Read), ZipArchiveMode.Read))
                    foreach (var e in z.Entries)
                    {
                        // Entries are matched by file name only and written flat into Dir,
                        // ignoring any folders inside the archive.
                        string n = e.Name.ToLowerInvariant();
                        if (n == "whisper-cli.exe" || n == "whisper.dll" || n == "libopenblas.dll" || (n.StartsWith("ggml") && n.EndsWith(".dll")))
                            using (var s = e.Open()) using (var f = new FileStream(Path.Combine(Dir, e.Name), FileMode.Create, FileAccess.Write)) s.CopyTo(f);
                    }
                File.Delete(zipPart);
                // The exe must have come out of the archive.
                if (!File.Exists(Exe)) throw new Exception("whisper-cli.exe absent de l'archive.");
                Log.Write("whisper.cpp " + tag + " téléchargé et vérifié (SHA-256 " + sha + ").");
            }
            if (!File.Exists(Model))
            {
                // phase tells Status which file the byte counters describe; Fetch resets bytes and
                // total for the model.
                lock (Lock) phase = "modèle";
                Fetch(ModelUrl, modelPart, ModelSha);
                File.Move(modelPart, Model);
                Log.Write("Modèle " + ModelName + " téléchargé et vérifié.");
            }
            lock (Lock) state = "ok";
        }
        catch (Exception ex)
        {
            // Both partial files are removed, but completed files stay, so a retry resumes at the
            // missing step.
            try { File.Delete(zipPart); } catch { }
            try { File.Delete(modelPart); } catch { }
            lock (Lock) { state = "erreur"; error = "Téléchargement du moteur de sous-titres impossible : " + ex.Message; }
            Log.Write(error);
        }
    }
}
