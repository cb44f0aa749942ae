/*
 * Serves the clip editing endpoints: subtitle engine status and download, starting an edit tool on
 * a saved clip, and renaming a clip. Start validates the request and launches a Clips job whose
 * work is either Keep, which drops everything outside the chosen passages, or Subtitle, which
 * extracts the audio, transcribes it with the Speech engine and burns the text into the video.
 * Both write a new file through Clips.NewFile and end with Clips.Finish, so the source clip is
 * left as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

// Outils d'édition des clips (/api/edit/…) : couper des passages, sous-titres
// automatiques (whisper.cpp, voir Speech). Chaque outil est une tâche de Clips
// (suivie par /api/clip/etat) dont le résultat s'ajoute comme un nouveau clip :
// l'original reste.
static class Edit {
    public static void Handle(HttpListenerRequest req, HttpListenerResponse res, string path, string method) {
        if (path == "/api/edit/sous-titres") {
            // A GET only reports status; a POST also starts the engine download before answering.
            if (method == "POST") Speech.StartDownload();
            Program.SendJson(res, 200, Speech.Status());
            return;
        }
        if (path == "/api/edit/lancer" && method == "POST") {
            string error, job = Start(Program.ReadJson(req), out error);
            if (job != null) Program.SendJson(res, 200, J.New("job", job));
            else Program.SendJson(res, 400, J.New("error", error));
            return;
        }
        // {id, n, title} : le clip renommé.
        if (path == "/api/edit/titre" && method == "POST") {
            var o = Program.ReadJson(req);
            string title = (J.Str(o, "title") ?? "").Trim();
            if (title == "") { Program.SendJson(res, 400, J.New("error", "Donne un titre au clip.")); return; }
            // Titles longer than 200 characters are cut to 200; a missing n defaults to -1, and a
            // null from PatchClip becomes a 404.
            var clip = Games.PatchClip(J.Str(o, "id"), (int)J.Num(o, "n", -1), "title", title.Length > 200 ? title.Substring(0, 200) : title);
            if (clip != null) Program.SendJson(res, 200, clip);
            else Program.SendJson(res, 404, J.New("error", "Clip introuvable."));
            return;
        }
        Program.SendJson(res, 404, J.New("error", "Introuvable"));
    }

    // {id, n, kind, segments} : la tâche sur le clip n de la game id.
    static string Start(Dictionary<string, object> o, out string error) {
        string id = J.Str(o, "id"), kind = J.Str(o, "kind");
        int n = (int)J.Num(o, "n", -1);
        var clip = J.List(Games.Load(id), "clips").ElementAtOrDefault(n) as Dictionary<string, object>;
        string src = Games.ClipPath(id, n);
        // A missing duration gives 0, which turns off the end-of-clip bound in the segment check
        // below.
        double length = J.Num(clip, "duration");
        error = src == null ? "Clip introuvable."
            : !Clips.Installed ? "ffmpeg n'est pas encore téléchargé."
            : kind == "sous-titres" && !Speech.Installed ? "Les sous-titres automatiques ne sont pas encore installés : télécharge d'abord le moteur."
            : kind != "couper" && kind != "sous-titres" ? "Outil inconnu." : null;
        if (error != null) return null;
        var job = new EditJob { Kind = kind };
        string title = J.Str(clip, "title") ?? "Clip";
        if (kind == "sous-titres")
            return Clips.Launch(job, id, () => Subtitle(job, src, J.New("t", J.Num(clip, "t"), "duration", length, "title", title + " (sous-titré)")));
        // Passages gardés, dans l'ordre, sans chevauchement, dans la durée du clip.
        var segs = J.List(o, "segments").Select(s => s as Dictionary<string, object>)
            .Select(s => new[] { J.Num(s, "start", -1), J.Num(s, "end", -1) }).OrderBy(s => s[0]).ToList();
        // Segments are sorted by start first, so overlap only needs comparing with the previous
        // one: in a 30 s clip, [0,5] then [4,8] overlaps, and [20,30.04] passes the 0.05 s margin
        // while [20,30.1] fails.
        for (int i = 0; i < segs.Count && error == null; i++)
            if (segs[i][0] < 0 || segs[i][1] <= segs[i][0] || (length > 0 && segs[i][1] > length + 0.05) || (i > 0 && segs[i][0] < segs[i - 1][1]))
                error = "Passages invalides : chacun doit avoir une fin après son début, dans le clip, sans se chevaucher.";
        if (segs.Count == 0) error = "Aucun passage à garder.";
        if (error != null) return null;
        job.Segments = segs.Select(s => (object)J.New("start", s[0], "end", s[1])).ToArray();
        // The new clip lasts the sum of its kept passages: [0,5] and [10,12] give 7 seconds.
        return Clips.Launch(job, id, () => Keep(job, src, segs, J.New("t", J.Num(clip, "t"), "duration", segs.Sum(s => s[1] - s[0]), "title", title + " (coupé)")));
    }

    // Garde les passages (select/aselect sur le temps), bout à bout.
    static void Keep(EditJob job, string src, List<double[]> segs, Dictionary<string, object> clip) {
        // Builds one expression such as between(t,0,5)+between(t,10,12); a frame is kept when any
        // term is true.
        string sel = string.Join("+", segs.Select(s => "between(t," + Clips.Sec(s[0]) + "," + Clips.Sec(s[1]) + ")"));
        string file = job.Path = Clips.NewFile(job.Game);
        job.Step = "découpe";
        // setpts and asetpts renumber the kept frames and samples from zero, so the removed gaps
        // vanish from the output timeline.
        Clips.Exec(Clips.Exe, "-i " + Clips.Q(src) + " -vf \"select='" + sel + "',setpts=N/FRAME_RATE/TB\" -af \"aselect='" + sel + "',asetpts=N/SR/TB\" "
            + Clips.Encode + " " + Clips.Q(file + ".part"), job, J.Num(clip, "duration"));
        Clips.Finish(job, file, clip);
    }

    // Audio 16 kHz mono → whisper (SRT) → sous-titres incrustés.
    static void Subtitle(EditJob job, string src, Dictionary<string, object> clip) {
        string file = job.Path = Clips.NewFile(job.Game), work = file + ".sous-titres", wav = work + ".wav", srt = work + ".srt";
        try {
            job.Step = "audio";
            // Passing job adds ffmpeg's standard flags, but with no length the progress does not
            // move during this step.
            Clips.Exec(Clips.Exe, "-i " + Clips.Q(src) + " -vn -ac 1 -ar 16000 -c:a pcm_s16le -f wav " + Clips.Q(wav), job);
            job.Step = "transcription";
            // whisper runs without a job, so no ffmpeg flags are added; -of sets the output base
            // name, and the code then expects work plus .srt.
            Clips.Exec(Speech.Exe, "-m " + Clips.Q(Speech.Model) + " -f " + Clips.Q(wav) + " -osrt -of " + Clips.Q(work) + " -l fr");
            if (!File.Exists(srt)) throw new Exception("la transcription n'a rien donné.");
            // Les lignes de texte du SRT : ni numéros, ni horodatages, ni lignes vides.
            var lines = File.ReadAllLines(srt, Encoding.UTF8).Select(l => l.Trim())
                .Where(l => l.Length > 0 && !Regex.IsMatch(l, @"^\d+$") && !l.Contains("-->")).ToArray();
            job.Subs = J.New("lines", lines);
            if (lines.Length == 0) job.Note = "Aucune parole entendue.";
            job.Step = "incrustation";
            // Chemin du SRT dans le filtre : / et : échappé (C\:/…).
            string sub = srt.Replace('\\', '/').Replace(":", "\\:").Replace("'", "\\'");
            Clips.Exec(Clips.Exe, "-i " + Clips.Q(src) + " -vf \"subtitles='" + sub + "'\" " + Clips.Encode + " " + Clips.Q(file + ".part"), job, J.Num(clip, "duration"));
        } finally {
            // The temporary audio and SRT are removed whether the steps succeed or fail; Finish is
            // reached only on success.
            try { File.Delete(wav); File.Delete(srt); } catch { }
        }
        Clips.Finish(job, file, clip);
    }
}
