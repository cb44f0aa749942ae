/*
 * Starts the Frame executable as a child process in test mode, waits until it has written its port
 * file and answers a ping, then drives it over HTTP with helpers that return the status code and
 * the body. Everything the process writes to stdout and stderr is collected in a locked buffer so
 * tests can inspect its log. Stub owns one stub server process shared by the whole run; it is
 * started lazily on first use and supplies the command-line arguments that point Frame at it.
 * Static helpers create temp data folders, write game records, and make or measure real videos
 * with ffmpeg and ffprobe. Disposing asks Frame to quit and kills it if it does not exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Lance le vrai Frame (sous Mono hors de Windows) en mode test, avec son dossier de données,
// et lui parle par HTTP comme le fait la page.
public sealed class App : IDisposable
{
    /// <summary>
    /// Computed once, by walking up from the test binaries' folder until one contains
    /// src/Frame.csproj; Exe and the stub dll path are built from it.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string Exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "Frame.exe");
    /// <summary>
    /// The length limit is raised to int.MaxValue so large game records and responses are not
    /// rejected by the serializer's default limit.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    public readonly string Data;
    /// <summary>
    /// Stays 0 until the startup loop reads the port file, so requests sent before that go to
    /// localhost:0.
    /// </summary>
    public int Port;
    public readonly Process Proc;
    // Ce que Frame et ses processus enfants (scripts de stubs/) ont écrit.
    readonly StringBuilder output = new StringBuilder();
    /// <summary>
    /// Takes the same lock the output handlers append under, so a snapshot never holds a
    /// half-written line.
    /// </summary>
    public string Output { get { lock (output) return output.ToString(); } }

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src", "Frame.csproj"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
        return d;
    }

    public static string NewDir()
    {
        // Eight hex characters of a GUID give each call its own folder under the temp directory.
        string d = Path.Combine(Path.GetTempPath(), "frame-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    // Démarre Frame en mode test ; data null = nouveau dossier. stubs : branché sur les stand-ins.
    public App(string data = null, bool stubs = false, params string[] args)
        : this(Exe, new[] { "--dossier-donnees=" + (data = data ?? NewDir()), "--sans-fenetre" }
            .Concat(stubs ? Stub.Args() : new string[0]).Concat(args).ToArray(), Path.Combine(data, "_local", "port.txt"))
    { Data = data; }

    // Démarre un exe quelconque de Frame (mode normal compris) ; le port est lu dans portFile.
    public App(string exe, string[] args, string portFile, IDictionary<string, string> env = null)
    {
        // Removes any port file from an earlier run so the loop below cannot connect to a stale
        // port.
        try { File.Delete(portFile); } catch { }
        bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
        // Outside Windows the exe runs under mono with --debug, and the exe path comes first;
        // every argument is wrapped in double quotes.
        var psi = new ProcessStartInfo(win ? exe : "mono", (win ? "" : "--debug \"" + exe + "\" ") + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // The stubs folder is put first on PATH, so programs that Frame starts by name resolve to
        // the scripts there.
        psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        Proc = Process.Start(psi);
        // One handler serves both streams; a null Data marks the end of a stream and is skipped.
        DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        Proc.OutputDataReceived += keep; Proc.ErrorDataReceived += keep;
        Proc.BeginOutputReadLine(); Proc.BeginErrorReadLine();
        var sw = Stopwatch.StartNew();
        // Polls every 200 ms for up to 60 s; a process that exits early makes it throw with its
        // exit code and captured output.
        while (sw.Elapsed.TotalSeconds < 60)
        {
            if (Proc.HasExited) throw new Exception("Frame s'est arrêté au démarrage (" + Proc.ExitCode + ")\n" + Output);
            // A missing or unreadable port file, or a failed ping, is swallowed and retried; only
            // a 200 from /api/ping ends the wait.
            try { Port = int.Parse(File.ReadAllText(portFile).Trim()); if (Get("/api/ping").Item1 == 200) return; } catch { }
            Thread.Sleep(200);
        }
        throw new Exception("Frame ne répond pas");
    }

    public Tuple<int, string> Get(string path, string range = null) { return Send("GET", path, null, null, range); }
    /// <summary>
    /// A null body is serialized as an empty JSON object, so POST always sends "{}" at least.
    /// </summary>
    public Tuple<int, string> Post(string path, object body) { return Send("POST", path, Encoding.UTF8.GetBytes(Json.Serialize(body ?? new object())), "application/json", null); }
    public Dictionary<string, object> GetJson(string path) { return Parse(Get(path)); }
    public Dictionary<string, object> PostJson(string path, object body) { return Parse(Post(path, body)); }
    /// <summary>
    /// Returns null when the body is valid JSON but not an object, because of the as-cast.
    /// </summary>
    public static Dictionary<string, object> Parse(Tuple<int, string> r) { return Json.DeserializeObject(r.Item2) as Dictionary<string, object>; }

    public Tuple<int, string> Send(string method, string path, byte[] body, string type, string range)
    {
        var r = Raw(method, path, body, type, range);
        return Tuple.Create(r.Item1, Encoding.UTF8.GetString(r.Item2));
    }

    public Tuple<int, byte[]> Raw(string method, string path, byte[] body, string type, string range)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://localhost:" + Port + path);
        // Pas de connexion gardée : le HttpListener de Mono ferme celles dont le corps reste à lire.
        req.Method = method; req.Proxy = null; req.Timeout = 60000; req.KeepAlive = false;
        if (range != null)
        {
            // Expects "bytes=A-B" or "bytes=A-": Substring(6) drops "bytes=", so "bytes=100-"
            // gives AddRange(100) and "bytes=0-499" gives AddRange(0, 499).
            var p = range.Substring(6).Split('-');
            if (p[1] == "") req.AddRange(long.Parse(p[0])); else req.AddRange(long.Parse(p[0]), long.Parse(p[1]));
        }
        if (method == "POST")
        {
            // Every POST carries the X-Riftplay header; an absent body becomes an empty array, so
            // ContentLength 0 is still sent.
            req.Headers["X-Riftplay"] = "1";
            req.ContentType = type;
            body = body ?? new byte[0];
            req.ContentLength = body.Length;
            using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        }
        HttpWebResponse res;
        try { res = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
        using (res)
        using (var m = new MemoryStream())
        {
            res.GetResponseStream().CopyTo(m);
            return Tuple.Create((int)res.StatusCode, m.ToArray());
        }
    }

    // Attend qu'une condition devienne vraie (états de jobs, fin de game).
    public static T Wait<T>(Func<T> get, Func<T, bool> ok, int seconds = 60)
    {
        var sw = Stopwatch.StartNew();
        T v = get();
        // get runs once before the clock is checked, then every 300 ms; the last value is returned
        // even if ok never held, so callers must assert it.
        while (!ok(v) && sw.Elapsed.TotalSeconds < seconds) { Thread.Sleep(300); v = get(); }
        return v;
    }

    public bool Quit()
    {
        // The quit request may fail as the server shuts down, so its error is ignored; the result
        // tells whether the process exited within 30 s.
        try { Post("/api/quitter", null); } catch { }
        return Proc.WaitForExit(30000);
    }

    public void Dispose()
    {
        // Only a running process is asked to quit, and it is killed after 15 s; all exceptions are
        // swallowed so disposal cannot hide the test's own failure.
        try { if (!Proc.HasExited) { Post("/api/quitter", null); if (!Proc.WaitForExit(15000)) Proc.Kill(); } } catch { }
    }

    // Petite vidéo mp4 réelle (ffmpeg de Debian), de la durée voulue.
    public static string MakeVideo(string path, double seconds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Synthetic 320x180 test pattern at 25 fps plus a 440 Hz tone, limited by -t; invariant
        // culture keeps the decimal point in the duration.
        var p = Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error -f lavfi -i testsrc=size=320x180:rate=25 -f lavfi -i sine=frequency=440 -t "
            + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"" + path + "\"") { UseShellExecute = false });
        p.WaitForExit();
        return path;
    }

    // Durée d'une vidéo, par ffprobe.
    public static double Duration(string path)
    {
        var p = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + path + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true });
        string s = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return double.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture);
    }

    // Écrit une fiche de game dans DATA/parties/.
    public static void WriteGame(string data, Dictionary<string, object> game)
    {
        Directory.CreateDirectory(Path.Combine(data, "parties"));
        // The file name is the record's "id" value, so a second write with the same id overwrites
        // the first.
        File.WriteAllText(Path.Combine(data, "parties", game["id"] + ".json"), Json.Serialize(game));
    }

    // Met le ffmpeg de Debian à la place de celui que Frame télécharge.
    public static void InstallFfmpeg(string data)
    {
        string dir = Path.Combine(data, "_local", "ffmpeg");
        Directory.CreateDirectory(dir);
        // A shell script named ffmpeg.exe that passes all its arguments to the system ffmpeg;
        // chmod makes it executable.
        File.WriteAllText(Path.Combine(dir, "ffmpeg.exe"), "#!/bin/sh\nexec ffmpeg \"$@\"\n");
        Process.Start("chmod", "+x \"" + Path.Combine(dir, "ffmpeg.exe") + "\"").WaitForExit();
    }
}

// Le stand-in de stubs/ (client League, OBS, Data Dragon), lancé une fois pour tous les tests.
public static class Stub
{
    /// <summary>
    /// FRAME_STUB_PORT overrides the default port 47999.
    /// </summary>
    public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("FRAME_STUB_PORT") ?? "47999");
    /// <summary>
    /// The config file lives in its own temp folder, created when the class is first touched.
    /// </summary>
    public static readonly string ObsConfig = Path.Combine(App.NewDir(), "config.json");
    static Process proc;

    public static string[] Args()
    {
        Ensure();
        string u = "http://127.0.0.1:" + Port + "/";
        return new[] { "--live-url=" + u + "liveclientdata/", "--obs-url=ws://127.0.0.1:" + Port + "/",
            "--obs-config=" + ObsConfig, "--ddragon-url=" + u + "ddragon/", "--sans-processus" };
    }

    public static void Ensure()
    {
        // ObsConfig doubles as the lock object so concurrent callers start at most one process; a
        // live one is reused.
        lock (ObsConfig)
        {
            if (proc != null && !proc.HasExited) return;
            // The config is rewritten before every start, with the server port set to the stub
            // port.
            File.WriteAllText(ObsConfig, "{\"server_enabled\":true,\"server_port\":" + Port + ",\"auth_required\":true,\"server_password\":\"secret-test\"}");
            string dll = Path.Combine(App.Root, "stubs", "bin", "Debug", "net10.0", "Stubs.dll");
            proc = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + Port + " --obs-config \"" + ObsConfig + "\"") { UseShellExecute = false });
            // The stub is killed when the test host exits; one handler is added per start.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { proc.Kill(); } catch { } };
            // Waits up to 100 × 200 ms for the port to accept TCP connections; if it never does,
            // the method returns without error.
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new System.Net.Sockets.TcpClient("127.0.0.1", Port)) return; } catch { Thread.Sleep(200); }
            }
        }
    }

    // Lance une game dans le faux client League (scénario au format de allgamedata).
    public static void Game(object scenario)
    {
        Ensure();
        // Posts the scenario to the stub; GetResponse throws on an error status, which fails the
        // calling test.
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/liveclientdata/partie");
        req.Method = "POST"; req.Proxy = null; req.ContentType = "application/json";
        byte[] b = Encoding.UTF8.GetBytes(App.Json.Serialize(scenario));
        using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        using (req.GetResponse()) { }
    }
}
