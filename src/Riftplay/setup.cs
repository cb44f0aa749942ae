/*
 * Manages the app's lifecycle on Windows through the current user's registry hive and an install
 * folder under LocalApplicationData. Install stops any running instance through its local HTTP
 * API. It then copies the running exe to the target and writes the shortcuts, the Run entry and
 * the installed-apps entry, and finally launches the installed copy. Uninstall removes those
 * registry values and shortcuts, then deletes the exe through a delayed cmd process. AfterUpdate
 * removes the ".old" exe left by an in-place replacement. StopRunning is shared by both and must
 * succeed before Install touches any file.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Installation, mise à jour automatique, désinstallation, démarrage avec Windows, header HTTP
// de contrôle. Tout ce qui touche Windows et au cycle de vie de l'application, sans aucune
// nouvelle dépendance (le .NET Framework de Windows suffit).
static class Setup
{
    /// <summary>
    /// ApplyAutostart, Install and Uninstall all use the same value name "Riftplay" under this key,
    /// holding the quoted exe path followed by --fond.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Riftplay";

    // Nouveau dossier « Frame » ; une installation existante sous l'ancien nom Riftplay
    // est mise à jour sur place.
    public static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Programs\\Frame"); } }
    static string OldInstallDir { get { return Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Programs\\Riftplay"); } }
    /// <summary>
    /// The legacy exe wins whenever it exists, so an older install is updated in place instead of
    /// being duplicated. For example, if Programs\Riftplay\Riftplay.exe exists, that file is
    /// replaced, and its folder gets the settings file and the uninstall entry.
    /// </summary>
    static string InstallTarget { get
    {
        var legacy = Path.Combine(OldInstallDir, "Riftplay.exe");
        return File.Exists(legacy) ? legacy : Path.Combine(InstallDir, "Frame.exe");
    } }

    // Détection d'une installation antérieure par ses fichiers et dossiers.
    public static bool IsInstalledHere()
    {
        // Looks next to the running exe, not in the install folder; any one of the settings file,
        // the "app" folder or the "parties" folder is enough.
        return File.Exists(Path.Combine(Program.ExeDir, "parametres.json"))
            || Directory.Exists(Path.Combine(Program.ExeDir, "app"))
            || Directory.Exists(Path.Combine(Program.ExeDir, "parties"));
    }

    public static bool IsStandardInstall
    {
        // Trailing backslashes are trimmed on both sides and the comparison ignores case, so
        // "...\Programs\FRAME\" still matches. Both the new and the legacy folder count as
        // standard.
        get { var d = Program.ExeDir.TrimEnd('\\');
            return string.Equals(d, InstallDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                || string.Equals(d, OldInstallDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
    }

    public static void ApplyAutostart()
    {
        try
        {
            // CreateSubKey opens the key or creates it. Any exception is only logged, leaving the
            // autostart entry as it was.
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (Settings.Bool("autostart"))
                    k.SetValue("Riftplay", "\"" + Program.ExePath + "\" --fond");
                else if (k.GetValue("Riftplay") != null)
                    k.DeleteValue("Riftplay");
            }
        }
        catch (Exception ex) { Log.Write("Démarrage avec Windows : " + ex.Message); }
    }

    // Demande l'arrêt à l'instance en cours et attend que le port se libère.
    static bool StopRunning()
    {
        // A result of 0 is treated as "no instance answered", so there is nothing to stop.
        int port = Program.FindRunningServer(1500);
        if (port == 0) return true;
        try
        {
            // Proxy is null so the localhost call never goes through a system proxy. Failures are
            // swallowed because the polling loop below decides the result.
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://localhost:" + port + "/api/quitter");
            req.Method = "POST"; req.Proxy = null;
            req.Headers["X-Riftplay"] = "1"; req.ContentLength = 0; req.Timeout = 5000;
            using (req.GetResponse()) { }
        }
        catch { }
        // Polls up to 60 times at 500 ms, about 30 s plus probe time. Once the server is gone, it
        // waits one more second before reporting success, and returns false if the instance is
        // still up after all attempts.
        for (int i = 0; i < 60; i++)
        {
            Thread.Sleep(500);
            if (Program.FindRunningServer(200) == 0) { Thread.Sleep(1000); return true; }
        }
        return false;
    }

    // Installation depuis l'installeur : copie dans %LocalAppData%\Programs\Frame (ou l'ancien
    // dossier Riftplay), raccourcis, démarrage avec Windows, entrée « Applications installées ».
    public static int Install(string[] args)
    {
        string target = InstallTarget, dir = Path.GetDirectoryName(target);
        bool existing = File.Exists(target);
        string question = existing
            ? "Mettre à jour Frame (ex-Riftplay) avec cette version (" + Program.Version + ") ?\n\nTes games, tes notes et tes réglages sont gardés."
            : "Installer Frame ?\n\nFrame enregistre tes games de League of Legends avec OBS (gratuit), puis te les fait revoir avec les kills, morts, assists et objectifs, et te permet d'en faire des clips.\n\nIl s'installe dans ton dossier utilisateur, ajoute un raccourci sur le Bureau et se lance avec Windows (discret, près de l'horloge).";
        if (MessageBox.Show(question, "Frame", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return 0;
        try
        {
            // Aborts with exit code 1 while an instance still answers, before any file is touched.
            if (!StopRunning())
            {
                Program.Fail("Frame est encore ouvert. Ferme-le (clic droit sur son icône près de l'horloge → Quitter), puis relance l'installation.");
                return 1;
            }
            Directory.CreateDirectory(dir);
            if (File.Exists(target))
            {
                // File.Move fails if the destination exists, so any earlier ".old" is cleared
                // first. If the exe cannot be deleted, it is renamed to the same ".old" path that
                // AfterUpdate removes later.
                string oldPath = target + ".old";
                try { if (File.Exists(oldPath)) File.Delete(oldPath); } catch { }
                // Si l'ancien exe est verrouillé, on le renomme au lieu de le supprimer.
                try { File.Delete(target); } catch { File.Move(target, oldPath); }
            }
            // This Copy does not overwrite; the target was deleted or renamed just above.
            File.Copy(Program.ExePath, target);
            string settings = Path.Combine(dir, "parametres.json");
            // The empty JSON object is written only when no settings exist, so an update keeps the
            // user's settings. UTF8Encoding(false) writes no BOM.
            if (!File.Exists(settings)) File.WriteAllText(settings, "{}", new System.Text.UTF8Encoding(false));

            Desktop.CreateShortcut(Desktop.DesktopShortcut, target, null);
            Desktop.CreateShortcut(Desktop.MenuShortcut, target, null);
            // Install always turns autostart on, whatever the "autostart" setting says.
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue("Riftplay", "\"" + target + "\" --fond");
            // UninstallString runs the installed exe with --desinstaller. NoModify and NoRepair
            // set as DWORD 1 tell Windows to offer only the uninstall action.
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "Frame");
                k.SetValue("DisplayVersion", Program.Version);
                k.SetValue("Publisher", "Synolia Média");
                k.SetValue("DisplayIcon", target);
                k.SetValue("InstallLocation", dir);
                k.SetValue("UninstallString", "\"" + target + "\" --desinstaller");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            // Starts the installed copy with its own folder as working directory and returns 0
            // without waiting for it.
            var psi = new System.Diagnostics.ProcessStartInfo(target) { WorkingDirectory = dir, UseShellExecute = false };
            System.Diagnostics.Process.Start(psi);
            return 0;
        }
        catch (Exception ex) { Program.Fail("Installation impossible :\n" + ex.Message); return 1; }
    }

    /// <summary>
    /// Only a standard install can uninstall itself. It starts a second process with --desinstaller
    /// and returns true; a non-standard location returns false without starting anything.
    /// </summary>
    public static bool StartUninstall()
    {
        if (!IsStandardInstall) return false;
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(Program.ExePath, "--desinstaller") { UseShellExecute = false });
        return true;
    }

    public static int Uninstall()
    {
        if (MessageBox.Show("Désinstaller Frame ?\n\nTes vidéos et tes clips restent dans leur dossier. Le profil « Riftplay » créé par Frame reste dans OBS (tu peux le supprimer depuis OBS).",
            "Frame", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        // The result is ignored, so uninstall goes on even if the instance did not stop.
        StopRunning();
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (k != null && k.GetValue("Riftplay") != null) k.DeleteValue("Riftplay");
            // The false argument makes a missing entry a no-op instead of an exception.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // Both the current and the legacy shortcut paths are removed when present.
            foreach (var sc in new[] { Desktop.DesktopShortcut, Desktop.MenuShortcut, Desktop.OldDesktopShortcut, Desktop.OldMenuShortcut })
                if (File.Exists(sc)) File.Delete(sc);
            // L'exe en cours ne peut pas se supprimer lui-même : un petit processus le fait
            // juste après la fermeture. Les données sont conservées.
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & del /f /q \"" + Program.ExePath + "\"")
            { CreateNoWindow = true, UseShellExecute = false };
            // Only the exe is deleted, so the folder shown here keeps the settings and game
            // history.
            MessageBox.Show("Frame est désinstallé.\n\nL'historique de tes games reste dans :\n" + Program.ExeDir,
                "Frame", MessageBoxButtons.OK, MessageBoxIcon.Information);
            System.Diagnostics.Process.Start(psi); // lancé une fois le message fermé : l'exe se ferme aussitôt
        }
        catch (Exception ex) { Program.Fail("Désinstallation incomplète :\n" + ex.Message); }
        return 0;
    }

    // Nettoyage juste après une mise à jour : on attend que l'ancienne instance soit partie
    // pour effacer l'ancien exe (verrouillé tant qu'elle tourne).
    public static void AfterUpdate(int oldPid)
    {
        try
        {
            // Waits at most 30 s for the previous process. GetProcessById throws when that process
            // is already gone, and the empty catch absorbs it. A failed delete of ".old" is
            // ignored, so the file can remain.
            if (oldPid > 0)
                using (var p = System.Diagnostics.Process.GetProcessById(oldPid)) p.WaitForExit(30000);
        }
        catch { }
        Thread.Sleep(500);
        try { File.Delete(Program.ExePath + ".old"); } catch { }
        Log.Write("Mise à jour installée : " + Program.Version);
    }
}
