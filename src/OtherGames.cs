/*
 * Detects running games by process name. The watched list is a fixed set of known games, minus
 * those the user has switched off in settings, plus user-added names. Find scans that list and
 * returns the first process that has run at least 8 seconds and shows a visible main window; Alive
 * later checks whether that pid is still running. OpenWindows lists the other visible, titled
 * programs for the UI, flags the watched ones and caches each one's icon as a PNG through
 * SaveIcon. SaveIcon gets the executable path from ProcessPath. Only process names, window titles
 * and window class names are read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.InteropServices;

// Jeux d'AUTRES LOGICIELS.
//
// Deux sources :
//   - connus : une liste fixe de jeux, chacun désactivable par l'utilisateur.
//   - personnalisé : l'utilisateur nomme un processus (exe sans .exe).
// On ne regarde que les noms de processus et les titres de fenêtres. Jamais de lecture de mémoire de jeu.
static class OtherGames
{
    // Jeux connus, toujours sujets à l'exclusion côté utilisateur.
    public static readonly string[][] Known = new string[][] {
        new[]{"VALORANT-Win64-Shipping", "Valorant"},
        new[]{"cs2", "Counter-Strike 2"},
        new[]{"FortniteClient-Win64-Shipping", "Fortnite"},
        new[]{"RocketLeague", "Rocket League"},
        new[]{"r5apex", "Apex Legends"},
        new[]{"r5apex_dx12", "Apex Legends"},
        new[]{"Overwatch", "Overwatch 2"},
        new[]{"Marvel-Win64-Shipping", "Marvel Rivals"},
        new[]{"cod", "Call of Duty"},
        new[]{"RainbowSix", "Rainbow Six Siege"},
        new[]{"dota2", "Dota 2"},
        new[]{"TslGame", "PUBG"},
        new[]{"FC25", "EA Sports FC 25"},
        new[]{"FC26", "EA Sports FC 26"},
        new[]{"GTA5", "GTA V"},
        new[]{"GTA5_Enhanced", "GTA V"},
        new[]{"Minecraft.Windows", "Minecraft"},
    };

    // Processus systèmes / navigateurs / launchers : jamais un jeu.
    static readonly HashSet<string> NotGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "explorer", "Riftplay", "Frame", "chrome", "msedge", "msedgewebview2", "firefox",
        "opera", "brave", "Discord", "obs64", "obs32", "League of Legends",
        "LeagueClientUx", "LeagueClient", "RiotClientServices", "RiotClientUx",
        "Riot Client",
        "steamwebhelper", "steam", "EpicGamesLauncher", "Battle.net", "EADesktop",
        "Origin", "UbisoftConnect", "upc", "ApplicationFrameHost", "SystemSettings",
        "TextInputHost", "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost",
        "LockApp", "Code", "devenv", "notepad", "OUTLOOK", "WINWORD", "EXCEL",
        "POWERPNT", "Teams", "ms-teams", "Spotify", "claude", "Claude", "WindowsTerminal",
        "powershell", "cmd", "Taskmgr", "TodoApp", "MaMusique", "Overwolf",
        "NVIDIA Overlay", "NVIDIA app", "Medal", "WhatsApp", "Telegram"
    };

    // Un exe nommé à la main : pas de chemin, pas de ".." -> pas de cible arbitraire.
    static readonly Regex ExeRx = new Regex(@"^[A-Za-z0-9 ._()+\-]{1,80}$");

    /// <summary>
    /// Rejects null. The regex allows only letters, digits, space, dot, underscore, parentheses,
    /// plus and hyphen, 1 to 80 characters, so slashes and colons never pass. The ".." check also
    /// rejects names such as "a..b" that the regex accepts. IconPath joins this name into a file
    /// path, so this keeps it inside the icon folder.
    /// </summary>
    public static bool ValidExe(string exe)
    {
        return exe != null && ExeRx.IsMatch(exe) && exe.Contains("..") == false;
    }

    public static bool Enabled
    {
        get { return Settings.Bool("featGames"); }
    }

    // Liste active : les connus non désactivés + les personnalisés.
    public static List<KeyValuePair<string, string>> Watched()
    {
        // Disabled exes are compared ignoring case, so "CS2" in gamesOff switches off "cs2".
        HashSet<string> off = new HashSet<string>(Settings.StrList("gamesOff"), StringComparer.OrdinalIgnoreCase);
        List<KeyValuePair<string, string>> list = Known
            .Where(k => !off.Contains(k[0]))
            .Select(k => new KeyValuePair<string, string>(k[0], k[1])).ToList();
        // A custom name is added only if no entry with that exe (ignoring case) is already listed.
        // A custom copy of an enabled known exe is dropped and the known display name is kept; if
        // the known one is switched off, the custom entry is used instead. Later duplicates among
        // the custom entries are dropped too.
        foreach (KeyValuePair<string, string> c in Settings.CustomGames())
            if (list.Any(k => string.Equals(k.Key, c.Key, StringComparison.OrdinalIgnoreCase)) == false)
                list.Add(c);
        return list;
    }

    // Pour l'UI : tous les jeux connus (avec leur état) + les personnalisés.
    public static Dictionary<string, object> Describe()
    {
        HashSet<string> off = new HashSet<string>(Settings.StrList("gamesOff"), StringComparer.OrdinalIgnoreCase);
        List<object> known = new List<object>();
        // Grouping by display name merges r5apex and r5apex_dx12 into a single "Apex Legends"
        // entry. Its "on" value is true when at least one of the group's exes is not switched off.
        foreach (IGrouping<string, string[]> g in Known.GroupBy(k => k[1]))
            known.Add(J.New("name", g.Key,
                "exes", g.Select(k => k[0]).ToArray(),
                "on", g.Any(k => !off.Contains(k[0]))));
        List<object> custom = Settings.CustomGames()
            .Select(c => (object)J.New("exe", c.Key, "name", c.Value)).ToList();
        return J.New("known", known, "custom", custom);
    }

    // ----- Détection --------------------------------------------------------
    // Un processus surveillé, âgé d'au moins 8 s, avec fenêtre visible.
    public sealed class Found
    {
        public string Exe;
        public string Name;
        public string Window;   // "titre:classe:exe" de la fenêtre de jeu
        public int Pid;
    }

    /// <summary>
    /// Names are tried in Watched() order, so the first matching process in list order wins. The
    /// process whose id equals ignorePid is skipped. Returns null when nothing qualifies.
    /// </summary>
    public static Found Find(int ignorePid)
    {
        foreach (KeyValuePair<string, string> w in Watched())
        {
            Process[] procs;
            // If the lookup for one name throws, only that name is skipped.
            try { procs = Process.GetProcessesByName(w.Key); }
            catch { continue; }
            try
            {
                foreach (Process p in procs)
                {
                    try
                    {
                        // Any exception while reading a process, for example when StartTime is not
                        // accessible, is swallowed by the catch below and the scan moves to the
                        // next process.
                        if (p.Id == ignorePid || p.HasExited) continue;
                        // Example: a game started 5 seconds ago is skipped now and is found by a
                        // later call once it is 8 seconds old.
                        if ((DateTime.Now - p.StartTime).TotalSeconds < 8) continue;
                        IntPtr h = p.MainWindowHandle;
                        if (h == IntPtr.Zero || IsWindowVisible(h) == false) continue;
                        return new Found { Exe = w.Key, Name = w.Value, Pid = p.Id,
                                           Window = WindowSpec(h, w.Key + ".exe") };
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            finally
            {
                // Disposes every process in the array, including those never reached after the
                // early return above.
                foreach (Process p in procs) { try { p.Dispose(); } catch { } }
            }
        }
        return null;
    }

    // Processus encore vivant -> le jeu est toujours là ; sinon, il a quitté.
    public static bool Alive(int pid)
    {
        try
        {
            // GetProcessById throws when no process has that id, and the catch turns that into
            // false.
            using (Process p = Process.GetProcessById(pid)) return p.HasExited == false;
        }
        catch { return false; }
    }

    static string WindowSpec(IntPtr h, string exe)
    {
        // Titles longer than the buffers (512 and 256 characters) come back truncated.
        StringBuilder title = new StringBuilder(512), cls = new StringBuilder(256);
        GetWindowText(h, title, 512);
        GetClassName(h, cls, 256);
        // '#' is escaped before ':' so that ':' stays free as the field separator. Example: "A:B#"
        // becomes "A#3AB#22". In the other order, the '#' inside "#3A" would be escaped again and
        // become "#223A".
        Func<string, string> san = s => (s ?? "").Replace("#", "#22").Replace(":", "#3A");
        return san(title.ToString()) + ":" + san(cls.ToString()) + ":" + san(exe);
    }

    // ----- Les logiciels que l'utilisateur a ouverts ------------------------
    // Une seule énumération des processus ; l'icône de chaque programme listé est mise en cache.
    public static List<object> OpenWindows()
    {
        // The same program name is listed only once, even if it has several windows.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> watchedExes = new HashSet<string>(Watched().Select(w => w.Key),
                                                          StringComparer.OrdinalIgnoreCase);
        List<object> list = new List<object>();
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                string exe = p.ProcessName;
                IntPtr h = p.MainWindowHandle;
                if (h == IntPtr.Zero || IsWindowVisible(h) == false) continue;
                if (NotGames.Contains(exe)) continue;
                // The name goes into the icon file path, so a name that fails ValidExe is skipped
                // before anything is saved.
                if (ValidExe(exe) == false) continue;   // nom sûr, 80 caractères
                StringBuilder sb = new StringBuilder(256);
                GetWindowText(h, sb, 256);
                // Visible windows with an empty title are left out.
                if (sb.Length == 0) continue;
                if (seen.Add(exe) == false) continue;   // une entrée par programme
                // Writes the icon only the first time, since SaveIcon returns early when the PNG
                // already exists.
                SaveIcon(p, exe);
                list.Add(J.New("exe", exe, "title", sb.ToString(), "watched", watchedExes.Contains(exe)));
            }
            catch { }
            finally { p.Dispose(); }
        }
        // Sorted by window title using current-culture ordering that ignores case.
        return list.OrderBy(o => J.Str((Dictionary<string, object>)o, "title"), StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ----- Icônes des applications ------------------------------------------
    // Extraites de l'exécutable et mises en cache une fois en PNG, sans connexion réseau.
    static string IconDir { get { return Path.Combine(Program.LocalDir, "jeux"); } }

    public static string IconPath(string exe)
    {
        // An invalid name yields null, and SaveIcon then returns without writing anything.
        if (ValidExe(exe) == false) return null;
        return Path.Combine(IconDir, exe + ".png");
    }

    public static void SaveIcon(Process p, string exe)
    {
        try
        {
            string file = IconPath(exe);
            // An icon already in the cache is never extracted again, so a later change to the
            // executable's icon is not picked up.
            if (file == null || File.Exists(file)) return;
            string path = ProcessPath(p.Id);
            // A missing path means the process could not be opened or queried; no folder is
            // created in that case.
            if (path == null || File.Exists(path) == false) return;
            Directory.CreateDirectory(IconDir);
            using (Icon ic = Icon.ExtractAssociatedIcon(path))
            using (Bitmap bmp = ic.ToBitmap())
                bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception e) { Log.Write("Icône de " + exe + " : " + e.Message); }
    }

    // Chemin complet de l'exécutable d'un processus.
    static string ProcessPath(int pid)
    {
        // Returns null when the process cannot be opened, for example when it has already exited
        // or access is refused.
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            StringBuilder sb = new StringBuilder(1024);
            // cap goes in as the buffer size, 1024 characters. On success it comes back as the
            // number of characters written, without the terminator, which is why only that many
            // are read. A path too long for the buffer makes the call fail and yields null.
            int cap = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref cap) ? sb.ToString(0, cap) : null;
        }
        finally { CloseHandle(h); }
    }

    public static void SaveIconByPid(int pid, string exe)
    {
        // Failures to find the process are ignored here; SaveIcon logs its own errors.
        try { using (Process p = Process.GetProcessById(pid)) SaveIcon(p, exe); }
        catch { }
    }

    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    // Accès en lecture seule, juste assez pour obtenir le nom de l'exécutable.
    const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
}
