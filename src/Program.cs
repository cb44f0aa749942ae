/*
 * Starts a local HTTP server for the app's interface on the first free port in a small range,
 * routes its API paths to the recorder, game, settings, clip and update classes, and serves the
 * interface files from disk or from embedded resources. Main reads the command line, applies the
 * test-only overrides, handles the uninstall, shortcut and install branches, and then settles
 * which process is the running instance through a named mutex plus port and pid files in LocalDir.
 * The owner runs Run, which binds the listener, starts the Serve thread and the Recorder, and
 * blocks until quit is requested. Any later launch finds the owner through the port file and a
 * ping, asks it to show its window, and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

[assembly: AssemblyTitle("Frame")]
[assembly: AssemblyProduct("Frame")]
[assembly: AssemblyVersion("1.12.0.0")]

// ---- Entrée du programme ----
// Frame : il démarre un serveur local et ouvre ses pages, qu'il affiche dans sa
// propre fenêtre (WebView2, le moteur de Chrome). L'interface est un dossier :
// app/ à côté de l'application, ou, à défaut, celle qui est embarquée.
internal static class Program
{
    public const string Version = "1.12.0";
    public const string Caption = "Frame";
    /// <summary>
    /// Exact body that /api/ping returns; Ping only counts a port as a running instance when the
    /// response text equals it, so some other program on one of these ports is not taken for one.
    /// </summary>
    private const string Signature = "Riftplay";
    /// <summary>
    /// Number of consecutive ports tried from basePort: 47360 to 47369 normally, 47460 to 47469 in
    /// test mode.
    /// </summary>
    private const int PortCount = 10;

    public static readonly string ExePath = Assembly.GetExecutingAssembly().Location;
    public static readonly string ExeDir = Path.GetDirectoryName(ExePath);

    // Deux trous de serrure : les tests y branchent un dossier de données en clair
    // et indiquent le client du jeu lancé, sans rien changer aux défauts du vrai
    // logiciel (dossier caché dans les données locales, serveur du jeu en HTTPS).
    public static bool TestMode = false;
    /// <summary>
    /// Set only from the command line, and only when a data folder argument has already switched
    /// TestMode on.
    /// </summary>
    public static bool SkipProcessCheck = false;
    public static bool ForceHighlights = false;
    // Adresse du serveur de WebSocket d'OBS à essayer en premier, en test seulement.
    public static string ObsUrlOverride = null;
    // Fichier de configuration d'OBS, en test seulement.
    public static string ObsConfigOverride = null;
    /// <summary>
    /// The executable's folder unless Main replaces it with the full path of the test data folder;
    /// Run creates it if needed.
    /// </summary>
    public static string DataDir = ExeDir;
    /// <summary>
    /// Holds port.txt, pid.txt and the browser profiles; in test mode Main moves it to _local
    /// inside DataDir.
    /// </summary>
    public static string LocalDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Riftplay");
    public static string LiveUrl = "https://127.0.0.1:2999/liveclientdata/";
    public static string DDragonUrl = "https://ddragon.leagueoflegends.com/";
    /// <summary>
    /// Test mode raises this by 100 so its ten ports never overlap the normal ten.
    /// </summary>
    private static int basePort = 47360;
    /// <summary>
    /// The Local\ prefix puts the mutex in the current session's namespace; in test mode a number
    /// derived from the lowercased data folder path is appended, so each test folder gets its own
    /// lock.
    /// </summary>
    private static string mutexName = "Local\\FenraTo.Riftplay";

    /// <summary>
    /// Zero until StartListener binds; OpenWindow compares a port against it to tell this process's
    /// server from another instance's.
    /// </summary>
    public static int Port = 0;
    public static Recorder Rec;
    /// <summary>
    /// Run waits on this only in test mode; RequestQuit sets it.
    /// </summary>
    public static readonly ManualResetEvent QuitEvent = new ManualResetEvent(false);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    // Laisse une instance déjà ouverte passer au premier plan, quand une deuxième est
    // lancée : sans ça, l'écran reste dans l'autre programme.
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
    /// <summary>
    /// Shared by Run, which creates and stops it, and Serve, whose loop ends once it stops
    /// listening.
    /// </summary>
    private static HttpListener listener;

    /// <summary>
    /// When this folder exists, AppFile reads only from it and ignores the embedded files.
    /// </summary>
    private static string WebDir { get { return Path.Combine(ExeDir, "app"); } }
    /// <summary>
    /// Written by StartListener once a port binds, read by later launches in FindRunningServer,
    /// deleted by Main on exit.
    /// </summary>
    private static string PortFile { get { return Path.Combine(LocalDir, "port.txt"); } }
    /// <summary>
    /// Written by Run; a later launch that cannot reach the server reads it to end the stuck
    /// process.
    /// </summary>
    private static string PidFile { get { return Path.Combine(LocalDir, "pid.txt"); } }

    /// <summary>
    /// Whitelist for SendStatic: a request for any other extension gets 404 even if the file
    /// exists.
    /// </summary>
    private static readonly Dictionary<string, string> Types =
        new Dictionary<string, string>()
    {
        { ".html", "text/html; charset=utf-8" },
        { ".css", "text/css; charset=utf-8" },
        { ".js", "text/javascript; charset=utf-8" },
        { ".png", "image/png" },
        { ".svg", "image/svg+xml" },
        { ".ico", "image/x-icon" },
        { ".ttf", "font/ttf" }
    };

    /// <summary>
    /// Windows Forms and its dialogs need a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Failure here only leaves the process without DPI awareness, so it is ignored.
        try { SetProcessDPIAware(); } catch { }
        Wv2.Register();
        Application.EnableVisualStyles();
        // Asks for TLS 1.3 and 1.2; where the runtime rejects the 1.3 flag with
        // NotSupportedException, it falls back to 1.2 alone.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12; }
        catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        // Raises the per-host limit on concurrent outgoing HttpWebRequest connections.
        ServicePointManager.DefaultConnectionLimit = 16;

        // Both flags skip opening a window; "--fond" also suppresses every error box below.
        bool noWindow = args.Contains("--sans-fenetre") || args.Contains("--fond");
        // A data folder argument is what switches test mode on; every other test-only flag below
        // is ignored without it.
        string dataArg = Arg(args, "--dossier-donnees=");
        if (!string.IsNullOrEmpty(dataArg))
        {
            TestMode = true;
            DataDir = Path.GetFullPath(dataArg);
            LocalDir = Path.Combine(DataDir, "_local");
            basePort = 47460;
            mutexName += "." + ((uint)DataDir.ToLowerInvariant().GetHashCode())
                .ToString(CultureInfo.InvariantCulture);
        }
        string live = Arg(args, "--live-url=");
        if (TestMode && !string.IsNullOrEmpty(live)) LiveUrl = live.EndsWith("/") ? live : live + "/";
        string dd = Arg(args, "--ddragon-url=");
        if (TestMode && !string.IsNullOrEmpty(dd)) DDragonUrl = dd.EndsWith("/") ? dd : dd + "/";
        if (TestMode && args.Contains("--sans-processus")) SkipProcessCheck = true;
        if (TestMode && args.Contains("--moments-forts")) ForceHighlights = true;
        if (TestMode) ObsUrlOverride = Arg(args, "--obs-url=");
        if (TestMode) ObsConfigOverride = Arg(args, "--obs-config=");

        // Uninstall is checked before the install check and the single-instance lock, and its
        // result becomes the exit code.
        if (args.Contains("--desinstaller")) return Setup.Uninstall();
        // Shortcut mode creates the desktop and menu shortcuts, refreshes their icons and exits 0
        // without starting a server.
        if (args.Contains("--raccourci"))
        {
            Desktop.CreateShortcut(Desktop.DesktopShortcut, Program.ExePath, null);
            Desktop.CreateShortcut(Desktop.MenuShortcut, Program.ExePath, null);
            Desktop.RefreshShortcutIcons();
            return 0;
        }
        // Outside test mode, a copy not running from its installed location hands over to
        // Setup.Install and exits with its code.
        if (!TestMode && !Setup.IsInstalledHere()) return Setup.Install(args);

        // An empty or non-numeric value after "--apres-maj=" is passed to Setup.AfterUpdate as 0.
        string afterUpdate = Arg(args, "--apres-maj=");
        if (afterUpdate != null)
        {
            int code;
            Setup.AfterUpdate(int.TryParse(afterUpdate, out code) ? code : 0);
        }

        bool first;
        // Asks for ownership at creation; first is true only when this call created the mutex and
        // so owns it.
        Mutex guard = new Mutex(true, mutexName, out first);
        try
        {
            // Second launch: wait up to 12 s for a server; if none answers, wait 10 s for the lock
            // in case the owner is closing; if the lock still is not ours, look again for 8 s. A
            // found server is asked to show its window, and this process exits 0.
            if (!first)
            {
                int running = FindRunningServer(12000);
                bool mine = false;
                if (running == 0)
                {
                    try { mine = guard.WaitOne(10000); }
                    catch (AbandonedMutexException) { mine = true; }
                    if (!mine) running = FindRunningServer(8000);
                }
                if (running > 0) { if (!noWindow) OpenWindow(running); return 0; }
                // Last resort: end the process named in the pid file, but only if it is not this
                // process and has the same process name, then try the lock for 5 s more. Read,
                // parse and kill failures are all ignored.
                if (!mine)
                {
                    try
                    {
                        int pid = int.Parse(File.ReadAllText(PidFile).Trim(), CultureInfo.InvariantCulture);
                        var current = Process.GetCurrentProcess();
                        if (pid > 0 && pid != current.Id)
                        {
                            var other = Process.GetProcessById(pid);
                            if (other.ProcessName == current.ProcessName) { other.Kill(); other.WaitForExit(5000); }
                        }
                    }
                    catch { }
                    try { mine = guard.WaitOne(5000); }
                    catch (AbandonedMutexException) { mine = true; }
                    if (!mine) { if (!args.Contains("--fond")) Fail("Frame n'arrive pas à s'ouvrir. Redémarre le PC puis réessaie."); return 1; }
                }
            }
            // From here this process owns the mutex, either from creation or from one of the waits
            // above.
            try { return Run(noWindow); }
            catch (Exception e)
            {
                Log.Write("Erreur fatale : " + e);
                if (!args.Contains("--fond")) Fail("Erreur inattendue :\n" + e.Message);
                return 1;
            }
            finally
            {
                // The files are deleted before the mutex is released, so the next owner's freshly
                // written port and pid files are not deleted by this exit.
                try { File.Delete(PortFile); } catch { }
                try { File.Delete(PidFile); } catch { }
                try { guard.ReleaseMutex(); } catch { }
            }
        }
        finally { if (guard != null) guard.Dispose(); }
    }

    private static string Arg(string[] args, string prefix)
    {
        return args.Where(a => a.StartsWith(prefix)).Select(a => a.Substring(prefix.Length).Trim('"')).FirstOrDefault();
    }

    /// <summary>
    /// Creates the folders, writes the pid, loads settings, then binds the listener before the
    /// Serve thread starts. Then it blocks in the tray loop, or on QuitEvent in test mode. On
    /// return it closes the window, stops the recorder and stops the listener, which ends Serve.
    /// </summary>
    private static int Run(bool noWindow)
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LocalDir);
        File.WriteAllText(PidFile, Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
        Log.Write("Démarrage de Frame " + Version + (TestMode ? " (test)" : "") + " dans " + DataDir);
        Settings.Load();
        listener = StartListener();
        if (listener == null)
        {
            Log.Write("Aucun port libre.");
            // Shows the range tried, for example "47360 à 47369".
            if (!noWindow) Fail("Impossible de démarrer le serveur local (ports " + basePort + " à " + (basePort + PortCount - 1) + " occupés).");
            return 1;
        }
        // Background threads do not keep the process alive once Run returns.
        new Thread(Serve) { IsBackground = true, Name = "serveur" }.Start();
        Rec = new Recorder();
        Rec.Start();
        if (!TestMode)
        {
            Setup.ApplyAutostart();
            Updates.Start();
            new Thread(Desktop.RefreshShortcutIcons) { IsBackground = true, Name = "icones" }.Start();
        }
        Clips.CleanTemp();
        // Games.Cleanup runs 20 seconds after start on its own background thread, off the startup
        // path.
        new Thread(() => { Thread.Sleep(20000); Games.Cleanup(); }) { IsBackground = true }.Start();
        if (!noWindow) OpenWindow(Port);
        if (TestMode) QuitEvent.WaitOne(); else Tray.Run();
        Log.Write("Arrêt demandé.");
        Wv2.CloseWindow();
        Rec.Shutdown();
        // Stopping the listener makes GetContext throw in Serve, which breaks its loop.
        try { listener.Stop(); listener.Close(); } catch { }
        return 0;
    }

    /// <summary>
    /// Tries each port in order and returns the first listener that starts, recording the port in
    /// Port and in the port file. Only the localhost prefix is registered. Each failed listener is
    /// closed, and null comes back when all ten ports fail.
    /// </summary>
    private static HttpListener StartListener()
    {
        for (int p = basePort; p < basePort + PortCount; p++)
        {
            var l = new HttpListener();
            l.Prefixes.Add("http://localhost:" + p + "/");
            try
            {
                l.Start();
                Port = p;
                File.WriteAllText(PortFile, p.ToString(CultureInfo.InvariantCulture));
                return l;
            }
            catch (HttpListenerException) { l.Close(); }
            catch (SocketException) { l.Close(); }
        }
        return null;
    }

    /// <summary>
    /// Accepts requests one at a time on this thread and handles each on the thread pool. An
    /// exception from Handle is logged and answered with a 500 JSON error; if a response was
    /// already sent, that second send fails and is ignored.
    /// </summary>
    private static void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); } catch { break; }
            ThreadPool.QueueUserWorkItem(state =>
            {
                var c = (HttpListenerContext)state;
                try { Handle(c); }
                catch (Exception e)
                {
                    Log.Write("Erreur sur " + c.Request.Url.AbsolutePath + " : " + e.Message);
                    try { SendJson(c.Response, 500, J.New("error", "Erreur : " + e.Message)); } catch { }
                }
            }, ctx);
        }
    }

    /// <summary>
    /// Checks the origin and the POST header, then tries the routes in order, and the first match
    /// answers. Method checks decide between routes on the same path, such as GET and POST on
    /// /api/obs/moteur. The POST switch comes after the id-based routes, and static files are the
    /// last resort for GET outside /api/.
    /// </summary>
    private static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        string host = (req.Headers["Host"] ?? "").ToLowerInvariant();
        string sec = req.Headers["Sec-Fetch-Site"];
        if ((host != "localhost:" + Port && host != "127.0.0.1:" + Port)
            || (sec != null && sec != "same-origin" && sec != "none"))
        { Send(res, 403, "text/plain; charset=utf-8", "Accès refusé"); return; }

        string path = req.Url.AbsolutePath;
        string method = req.HttpMethod;

        // Every POST must carry X-Riftplay: 1; AskRunningToShow sets it when one instance calls
        // another.
        if (method == "POST" && req.Headers["X-Riftplay"] != "1")
        { Send(res, 403, "text/plain; charset=utf-8", "Accès refusé"); return; }

        // Ping comes after the POST header check, so a plain GET from Ping gets the signature
        // without the header.
        if (path == "/api/ping") { Send(res, 200, "text/plain; charset=utf-8", Signature); return; }

        if (path == "/api/fenetre" && method == "POST")
        {
            Program.OpenWindow(Program.Port);
            SendJson(res, 200, J.New("ok", true)); return;
        }
        // State and game summaries answer any method.
        if (path == "/api/etat") { SendJson(res, 200, State()); return; }
        if (path == "/api/parties") { SendJson(res, 200, Games.Summaries(true)); return; }

        if (path == "/api/ecran/rec" && method == "POST") { SendJson(res, 200, Rec.ScreenToggle()); return; }
        if (path == "/api/ecran/replay" && method == "POST") { SendJson(res, 200, Rec.SaveReplay()); return; }
        if (path == "/api/obs/moteur" && method == "GET") { SendJson(res, 200, ObsEngine.Status()); return; }
        if (path == "/api/jeux" && method == "GET") { SendJson(res, 200, OtherGames.Describe()); return; }
        if (path == "/api/jeux/fenetres" && method == "GET") { SendJson(res, 200, J.New("windows", OtherGames.OpenWindows())); return; }
        // Icon names are 1 to 80 characters of letters, digits, space and ._()+%-; percent escapes
        // are decoded before OtherGames.IconPath resolves the file, and a null or missing file
        // gives 404.
        var gameIcon = Regex.Match(path, @"^/api/jeux/icone/([A-Za-z0-9 ._()+%\-]{1,80})$");
        if (gameIcon.Success && method == "GET")
        {
            string file = OtherGames.IconPath(Uri.UnescapeDataString(gameIcon.Groups[1].Value));
            if (file == null || !File.Exists(file)) { Send(res, 404, "text/plain; charset=utf-8", "Pas d'icône"); return; }
            SendBytes(res, 200, "image/png", File.ReadAllBytes(file)); return;
        }
        if (path == "/api/obs/moteur" && method == "POST")
        {
            // Starting the engine download is refused with 409 while Rec reports a game in
            // progress.
            if (Rec.InGame) { SendJson(res, 409, J.New("error", "Une game est en cours : réessaie après.")); return; }
            ObsEngine.StartDownload();
            SendJson(res, 200, ObsEngine.Status());
            return;
        }
        if (path == "/api/ecran/touches" && method == "POST")
        {
            bool pause = J.Bool(ReadJson(req), "pause", false);
            // The cast gives both branches one delegate type: Tray.OnUi gets Hotkeys.Pause when
            // "pause" is true, otherwise Hotkeys.Apply.
            Tray.OnUi(pause ? (Action)Hotkeys.Pause : Hotkeys.Apply);
            SendJson(res, 200, J.New("ok", true));
            return;
        }

        if (path == "/api/reglages" && method == "GET") { SendJson(res, 200, Settings.Public()); return; }
        if (path == "/api/reglages" && method == "POST")
        {
            // Settings.Update returns an error text or null; on success the client gets the public
            // settings back.
            string err = Settings.Update(ReadJson(req));
            if (err != null) { SendJson(res, 400, J.New("error", err)); return; }
            SendJson(res, 200, Settings.Public());
            return;
        }
        if (path == "/api/ddragon") { SendJson(res, 200, J.New("version", DDragon.Version())); return; }
        if (path == "/api/ddragon/champions")
        {
            var list = DDragon.Champions();
            if (list == null) SendJson(res, 503, J.New("error", "Liste des champions indisponible (pas d'internet ?)."));
            else SendJson(res, 200, list);
            return;
        }
        // Champion keys are 2 to 30 letters or digits; a null skin list gives 404.
        var skins = Regex.Match(path, @"^/api/ddragon/skins/([A-Za-z0-9]{2,30})$");
        if (skins.Success)
        {
            var list = DDragon.Skins(skins.Groups[1].Value);
            if (list == null) SendJson(res, 404, J.New("error", "Skins introuvables."));
            else SendJson(res, 200, list);
            return;
        }
        if (path == "/api/theme/image" && method == "POST")
        {
            string error = Theme.SaveImage(req);
            if (error != null) { SendJson(res, 400, J.New("error", error)); return; }
            SendJson(res, 200, Settings.Public());
            return;
        }
        if (path == "/theme/perso" && method == "GET")
        {
            string img = Theme.ImagePath();
            if (img == null) { Send(res, 404, "text/plain; charset=utf-8", "Pas d'image"); return; }
            SendBytes(res, 200, Theme.TypeOf(img), File.ReadAllBytes(img));
            return;
        }

        // Game ids are exactly 19 digits, underscores or hyphens, and Games.ValidId must accept
        // them as well. POST with /supprimer deletes, using mode "tout" and the clips flag; any
        // other POST patches; other methods load the game.
        var m = Regex.Match(path, @"^/api/partie/([0-9_-]{19})(/supprimer)?$");
        if (m.Success && Games.ValidId(m.Groups[1].Value))
        {
            string id = m.Groups[1].Value;
            if (m.Groups[2].Success && method == "POST")
            {
                var o = ReadJson(req);
                string error = Games.Delete(id, J.Str(o, "mode") == "tout", J.Bool(o, "clips", false));
                if (error != null) { SendJson(res, 409, J.New("error", error)); return; }
                SendJson(res, 200, J.New("ok", true));
                return;
            }
            if (method == "POST")
            {
                var updated = Games.Patch(id, ReadJson(req));
                if (updated == null) { SendJson(res, 404, J.New("error", "Game introuvable")); return; }
                SendJson(res, 200, updated);
                return;
            }
            var game = Games.Load(id);
            if (game == null) { SendJson(res, 404, J.New("error", "Game introuvable")); return; }
            SendJson(res, 200, game);
            return;
        }
        // Videos go through SendFile, so players can seek with Range requests.
        m = Regex.Match(path, @"^/video/([0-9_-]{19})$");
        if (m.Success && Games.ValidId(m.Groups[1].Value) && method == "GET")
        {
            string file = Games.VideoPath(m.Groups[1].Value);
            if (file == null) { Send(res, 404, "text/plain; charset=utf-8", "Vidéo introuvable"); return; }
            SendFile(req, res, file);
            return;
        }
        // The clip number is 1 to 4 digits, so 0 to 9999, and is parsed before Games.ClipPath
        // resolves it.
        m = Regex.Match(path, @"^/clip/([0-9_-]{19})/([0-9]{1,4})$");
        if (m.Success && Games.ValidId(m.Groups[1].Value) && method == "GET")
        {
            string file = Games.ClipPath(m.Groups[1].Value, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            if (file == null) { Send(res, 404, "text/plain; charset=utf-8", "Clip introuvable"); return; }
            SendFile(req, res, file);
            return;
        }

        // POST actions matched by exact path; a POST to any path not listed falls through to the
        // checks below.
        if (method == "POST") switch (path)
        {
            case "/api/obs/configurer": SendJson(res, 200, ObsSetup.Configure()); return;
            case "/api/obs/tester": SendJson(res, 200, Rec.TestObs()); return;
            case "/api/obs/motdepasse":
                Settings.SetObsPassword(J.Str(ReadJson(req), "password"));
                SendJson(res, 200, Rec.TestObs()); return;
            case "/api/dossier/choisir":
                SendJson(res, 200, J.New("path", Desktop.PickFolder(Settings.VideosDir))); return;
            case "/api/ouvrir":
                { bool shown = Desktop.Reveal(ReadJson(req)); SendJson(res, shown ? 200 : 404, J.New("ok", shown)); } return;
            case "/api/ffmpeg/telecharger":
                Clips.StartDownload();
                SendJson(res, 200, Clips.Status()); return;
            case "/api/clip":
            {
                string err;
                string job = Clips.Start(ReadJson(req), out err);
                if (job != null) SendJson(res, 200, J.New("job", job));
                else SendJson(res, 400, J.New("error", err));
                return;
            }
            case "/api/clip/copier":
            {
                var o = ReadJson(req);
                // A missing "n" becomes -1 before Games.ClipPath sees it.
                string file = Games.ClipPath(J.Str(o, "id"), (int)J.Num(o, "n", -1));
                bool ok = file != null && Desktop.CopyFile(file);
                SendJson(res, ok ? 200 : 404, J.New("ok", ok)); return;
            }
            case "/api/clip/supprimer":
            {
                var o = ReadJson(req);
                string error = Games.DeleteClip(J.Str(o, "id"), (int)J.Num(o, "n", -1));
                // Success returns ok true with a null error; failure returns 400 with the error
                // text.
                SendJson(res, error == null ? 200 : 400, J.New("ok", error == null, "error", error)); return;
            }
            case "/api/maj":
                SendJson(res, 200, Updates.Apply()); return;
            case "/api/maj/verifier":
                Updates.Check(true); SendJson(res, 200, Updates.Status()); return;
            case "/api/desinstaller":
                SendJson(res, 200, J.New("ok", Setup.StartUninstall())); return;
            case "/api/quitter":
                SendJson(res, 200, J.New("ok", true));
                // The reply is written first and quitting starts 300 ms later, which gives the
                // response time to leave before shutdown.
                new Thread(() => { Thread.Sleep(300); Program.RequestQuit(); }) { IsBackground = true }.Start();
                return;
        }

        // Every path under /api/edit/, whatever the method, is handed to Edit.Handle with the raw
        // request and response.
        if (path.StartsWith("/api/edit/")) { Edit.Handle(req, res, path, method); return; }

        if (path == "/api/moments/etat")
        {
            // The busy list is only looked up for an id that Games.ValidId accepts; otherwise it
            // is an empty array.
            string id = req.QueryString["id"];
            SendJson(res, 200, J.New("busy", Games.ValidId(id) ? Highlights.BusyItems(id) : new object[0],
                "state", Highlights.State));
            return;
        }
        if (method == "POST" && (path == "/api/moments/detecter" || path == "/api/moments/clip"))
        {
            var o = ReadJson(req);
            string id = J.Str(o, "id");
            // Both moment actions need an existing game, checked by id format and by loading it.
            if (!Games.ValidId(id) || Games.Load(id) == null)
            {
                SendJson(res, 404, J.New("error", "Game introuvable")); return;
            }
            if (path == "/api/moments/detecter")
            {
                var result = Highlights.Detect(id);
                SendJson(res, result == null ? 500 : 200,
                    result ?? J.New("error", "Analyse impossible."));
            }
            else
            {
                // Automatic clips need the ffmpeg executable already present at Clips.Exe; the
                // reply returns at once while Highlights.ClipAsync is under way.
                if (!File.Exists(Clips.Exe))
                { SendJson(res, 400, J.New("error", "ffmpeg n'est pas encore téléchargé : crée d'abord un clip à la main pour l'installer.")); return; }
                Highlights.ClipAsync(id, (int)J.Num(o, "i", -1));
                SendJson(res, 200, J.New("ok", true));
            }
            return;
        }
        if (path == "/api/clip/etat") { SendJson(res, 200, Clips.JobStatus(req.QueryString["job"])); return; }
        if (path == "/api/ffmpeg") { SendJson(res, 200, Clips.Status()); return; }

        // GET outside /api/ is a static file; everything else that matched nothing gets 404.
        if (method == "GET" && !path.StartsWith("/api/")) { SendStatic(res, path); return; }
        Send(res, 404, "text/plain; charset=utf-8", "Introuvable");
    }

    /// <summary>
    /// In test mode this sets the event that Run waits on; otherwise shutdown is left to Tray.Quit.
    /// </summary>
    public static void RequestQuit()
    {
        if (TestMode) { QuitEvent.Set(); return; }
        Tray.Quit();
    }

    /// <summary>
    /// Starts from Rec.Snapshot and adds version, update, settings, disk and engine fields; these
    /// keys overwrite any snapshot entries with the same names.
    /// </summary>
    private static Dictionary<string, object> State()
    {
        var s = Rec.Snapshot();
        s["version"] = Version;
        s["update"] = Updates.Status();
        s["test"] = TestMode;
        s["videosDir"] = Settings.VideosDir;
        s["freeGb"] = Desktop.FreeGb(Settings.VideosDir);
        s["moments"] = Highlights.State;
        s["engine"] = ObsEngine.Status();
        return s;
    }

    /// <summary>
    /// A declared body over 5 MiB (5,242,880 bytes) yields an empty dictionary without being read;
    /// an unknown length is -1 and passes. A body J.Obj cannot turn into an object also becomes an
    /// empty dictionary, so callers never get null from here.
    /// </summary>
    internal static Dictionary<string, object> ReadJson(HttpListenerRequest req)
    {
        if (req.ContentLength64 > 5 * 1024 * 1024) return new Dictionary<string, object>();
        using (var reader = new StreamReader(req.InputStream, new UTF8Encoding(false)))
            return J.Obj(reader.ReadToEnd()) ?? new Dictionary<string, object>();
    }

    private static void SendStatic(HttpListenerResponse res, string path)
    {
        // "/" maps to index.html; otherwise only the file name of the decoded path is kept, so
        // "/x/y/style.css" serves style.css.
        string name = path == "/" ? "index.html" : Path.GetFileName(Uri.UnescapeDataString(path));
        string type;
        if (!Types.TryGetValue(Path.GetExtension(name).ToLowerInvariant(), out type))
        { Send(res, 404, "text/plain; charset=utf-8", "Introuvable"); return; }
        byte[] bytes = AppFile(name);
        if (bytes == null) { Send(res, 404, "text/plain; charset=utf-8", "Introuvable"); return; }
        SendBytes(res, 200, type, bytes);
    }

    // L'interface de développement : un dossier app/ à côté de l'application, pris de
    // préférence à celle qui est embarquée — ce qui permet d'éditer l'interface sans
    // reconstruire.
    public static byte[] AppFile(string name)
    {
        // When the app folder exists it is the only source: a file missing there returns null even
        // if an embedded copy exists.
        if (Directory.Exists(WebDir))
        {
            string dev = Path.Combine(WebDir, Path.GetFileName(name));
            if (!File.Exists(dev)) return null;
            return File.ReadAllBytes(dev);
        }
        // Embedded files are looked up by the resource name "app/" plus the file name and returned
        // as a byte array.
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app/" + Path.GetFileName(name)))
        {
            if (s == null) return null;
            var copy = new MemoryStream();
            s.CopyTo(copy);
            return copy.ToArray();
        }
    }

    /// <summary>
    /// Streams a video with single-range support. The type is taken from the extension: webm, mkv
    /// and mov are recognised, and anything else is sent as MP4.
    /// </summary>
    private static void SendFile(HttpListenerRequest req, HttpListenerResponse res, string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        string type = ext == ".webm" ? "video/webm" : ext == ".mkv" ? "video/x-matroska"
            : ext == ".mov" ? "video/quicktime" : "video/mp4";

        FileStream fs;
        try
        {
            // FileShare relative aux écritures : un enregistrement peut être en cours.
            fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024);
        }
        catch (IOException) { Send(res, 409, "text/plain; charset=utf-8", "Fichier occupé"); return; }

        using (fs)
        {
            // Length is read once at open, so a file still being written is served up to its size
            // at that moment.
            long length = fs.Length;
            long start = 0, end = length - 1;
            bool partial = false;
            string range = req.Headers["Range"];
            // Only one "bytes=a-b" range is understood; a malformed or multi-range header leaves
            // the full 200 response.
            if (!string.IsNullOrEmpty(range))
            {
                var match = Regex.Match(range.Trim(), @"^bytes=(\d*)-(\d*)$");
                if (match.Success && (match.Groups[1].Value != "" || match.Groups[2].Value != ""))
                {
                    // Suffix form: on a 1000-byte file "bytes=-200" gives start 800, end 999; a
                    // suffix longer than the file starts at 0.
                    if (match.Groups[1].Value == "")
                        start = Math.Max(0, length - long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
                    else
                    {
                        // "bytes=500-" runs to the last byte; "bytes=100-5000" on a 1000-byte file
                        // has its end clamped to 999.
                        start = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                        if (match.Groups[2].Value != "")
                            end = Math.Min(long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), length - 1);
                    }
                    // A start at or past the end of the file, or after the end, is answered 416
                    // with the total length; an empty file answers any range this way.
                    if (start >= length || start > end)
                    { res.StatusCode = 416; res.AddHeader("Content-Range", "bytes */" + length); res.Close(); return; }
                    partial = true;
                    // Each partial reply is capped at 16 MiB: "bytes=0-" on a 100 MiB file returns
                    // bytes 0 to 16777215, and the client asks again for the rest.
                    if (end - start + 1 > 16 * 1024 * 1024) end = start + 16 * 1024 * 1024 - 1;
                }
            }

            res.StatusCode = partial ? 206 : 200;
            res.ContentType = type;
            res.AddHeader("Accept-Ranges", "bytes");
            if (partial) res.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + length);
            res.ContentLength64 = end - start + 1;
            fs.Seek(start, SeekOrigin.Begin);
            var buffer = new byte[256 * 1024];
            long remaining = end - start + 1;
            try
            {
                // Stops early if the file gives fewer bytes than announced; a client that
                // disconnects mid-stream raises one of the exceptions caught below, which end the
                // send quietly.
                while (remaining > 0)
                {
                    int read = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read <= 0) break;
                    res.OutputStream.Write(buffer, 0, read);
                    remaining -= read;
                }
                res.OutputStream.Close();
            }
            catch (HttpListenerException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// The value goes through J.Write and is sent as UTF-8 JSON with the given status.
    /// </summary>
    public static void SendJson(HttpListenerResponse res, int status, object value)
    {
        Send(res, status, "application/json; charset=utf-8", J.Write(value));
    }

    private static void Send(HttpListenerResponse res, int status, string type, string text)
    {
        // A null text sends an empty body.
        SendBytes(res, status, type, text == null ? new byte[0] : Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Every response sent through here is marked no-store and nosniff; closing the output stream
    /// completes the response, so nothing can be written after this call.
    /// </summary>
    private static void SendBytes(HttpListenerResponse res, int status, string type, byte[] bytes)
    {
        res.StatusCode = status;
        if (type != null) res.ContentType = type;
        res.AddHeader("Cache-Control", "no-store");
        res.AddHeader("X-Content-Type-Options", "nosniff");
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.OutputStream.Close();
    }

    /// <summary>
    /// Each browser executable gets its own profile folder under LocalDir, named after its file
    /// name without extension plus a fixed suffix; the folder is created on every call if missing.
    /// </summary>
    public static string ProfileDir(string exe)
    {
        string dir = Path.Combine(LocalDir, Path.GetFileNameWithoutExtension(exe) + "-riftplay");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A port other than Port belongs to another instance: that instance is asked to show its own
    /// window, and only if it refuses is a browser window opened on its URL. For this process's own
    /// port the embedded view is used unless the "fenetre" setting is "chrome" or Wv2.Prepare
    /// fails.
    /// </summary>
    public static void OpenWindow(int p)
    {
        string url = "http://localhost:" + p + "/";
        if (p != Port)
        {
            // L'instance en place est un autre processus : on lui demande d'afficher
            // sa fenêtre plutôt que d'empiler des fenêtres concurrentes.
            if (AskRunningToShow(p)) return;
            OpenChromeWindow(url);
            return;
        }
        if (Settings.Str("fenetre") != "chrome" && Wv2.Prepare()) { Wv2.Open(url); return; }
        OpenChromeWindow(url);
    }

    private static bool AskRunningToShow(int p)
    {
        try
        {
            // -1 lets any process take the foreground, so the instance receiving the request can
            // bring its window forward.
            AllowSetForegroundWindow(-1);
            var request = (HttpWebRequest)WebRequest.Create("http://localhost:" + p + "/api/fenetre");
            request.Method = "POST";
            request.Headers["X-Riftplay"] = "1";
            request.ContentLength = 0;
            request.Timeout = 8000;
            using (var res = (HttpWebResponse)request.GetResponse())
                return res.StatusCode == HttpStatusCode.OK;
        }
        catch { return false; }
    }

    /// <summary>
    /// Opens the URL as a standalone app window with its own profile and first-run screens skipped,
    /// at 1420 by 900. With no browser found, the URL is handed to the shell's default handler.
    /// Failures are only logged.
    /// </summary>
    public static void OpenChromeWindow(string url)
    {
        string browser = FindBrowser();
        try
        {
            if (browser != null)
            {
                string cmd = "--app=" + url + " --user-data-dir=\"" + ProfileDir(browser) + "\" "
                    + "--no-first-run --no-default-browser-check --disable-search-engine-choice-screen "
                    + "--window-size=1420,900";
                Process.Start(new ProcessStartInfo(browser, cmd) { UseShellExecute = false });
                if (!TestMode) new Thread(Desktop.FixShortcutAumid) { IsBackground = true }.Start();
            }
            else Process.Start(url);
        }
        catch (Exception e) { Log.Write("Fenêtre impossible : " + e.Message); }
    }

    /// <summary>
    /// Checks fixed install paths in order of preference and returns the first that exists, or
    /// null.
    /// </summary>
    public static string FindBrowser()
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates =
        {
            Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe")
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Polls until the timeout and returns the first port whose ping answers with the signature, or
    /// 0. When the port file holds a positive number, only that port is tried; otherwise all ten
    /// are scanned. Rounds are 300 ms apart, and the timeout is checked only after each round, so
    /// at least one round always runs.
    /// </summary>
    public static int FindRunningServer(int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        do
        {
            int known;
            try { known = int.Parse(File.ReadAllText(PortFile).Trim(), CultureInfo.InvariantCulture); }
            catch { known = 0; }
            foreach (int p in known > 0 ? new[] { known } : Enumerable.Range(basePort, PortCount))
            {
                if (Ping(p)) return p;
            }
            Thread.Sleep(300);
        } while (sw.ElapsedMilliseconds < timeoutMs);
        return 0;
    }

    private static bool Ping(int p)
    {
        try
        {
            // Proxy is cleared so the localhost request goes straight to the port rather than
            // through a system proxy.
            var request = (HttpWebRequest)WebRequest.Create("http://localhost:" + p + "/api/ping");
            request.Proxy = null;
            request.Timeout = 3000;
            using (WebResponse res = request.GetResponse())
            using (var reader = new StreamReader(res.GetResponseStream()))
                return reader.ReadToEnd() == Signature;
        }
        catch { return false; }
    }

    /// <summary>
    /// Shows a modal error box titled with Caption; Main skips it under "--fond".
    /// </summary>
    public static void Fail(string message)
    {
        MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
