/*
 * Keeps the WebView2 window optional. The first Prepare extracts two embedded DLLs into a folder
 * per SDK version under LocalDir and loads the native loader. Only after that does it set dir,
 * which the AssemblyResolve handler from Register needs before it will hand out the managed SDK
 * assembly. Prepare then asks HubWindow for the runtime version and caches success or failure for
 * every later call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

static class Wv2 {
    // Moteurs d'affichage : le module de fenêtre reste optionnel. Riftplay ne charge donc pas le SDK
    // WebView2 au démarrage. L'ancienne fenêtre Chrome sert quand le moteur ou son SDK est
    // indisponible sur cette machine.

    const string SdkVersion = "1.0.4314.35";
    public const string Aumid = "FenraTo.Riftplay";

    static bool tried, ready;
    static string dir;
    public static volatile bool WindowOpen;     // la fenêtre tourne.

    // — SDK WebView2 ————————————————————————————————————————————————————————

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibrary(string path);

    /// <summary>
    /// Must be hooked before any code touching SDK types runs. It answers only for the WebView2
    /// core assembly, and only once Prepare has set dir.
    /// </summary>
    public static void Register() {
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e) {
            if (dir == null || new AssemblyName(e.Name).Name != "Microsoft.Web.WebView2.Core") return null;
            // LoadFrom depuis le dossier où le SDK a été extrait.
            return Assembly.LoadFrom(Path.Combine(dir, "Microsoft.Web.WebView2.Core.dll"));
        };
    }

    public static bool Prepare() {
        lock (Gate) {
            // Runs once per process; later calls return the first outcome even if it was a
            // failure.
            if (tried) return ready;
            tried = true;
            try {
                if (!Environment.Is64BitProcess) throw new Exception("processus 32 bits");
                string d = Path.Combine(Path.Combine(Program.LocalDir, "webview2"), SdkVersion);
                Directory.CreateDirectory(d);
                Extract("wv2/core.dll",   Path.Combine(d, "Microsoft.Web.WebView2.Core.dll"));
                Extract("wv2/loader.dll", Path.Combine(d, "WebView2Loader.dll"));
                if (LoadLibrary(Path.Combine(d, "WebView2Loader.dll")) == IntPtr.Zero)
                    throw new Exception("WebView2Loader.dll ne se charge pas (" + Marshal.GetLastWin32Error() + ")");
                // dir is set before Probe because Probe's use of HubWindow is what makes the
                // runtime ask the resolver for the SDK assembly.
                dir = d;
                string rt = Probe();
                if (String.IsNullOrEmpty(rt)) throw new Exception("moteur absent");
                Log.Write("Fenêtre : moteur Edge WebView2 " + rt);
                ready = true;
            } catch (Exception ex) {
                Log.Write("Fenêtre : WebView2 indisponible (" + ex.Message + "), fenêtre Chrome.");
            }
            return ready;
        }
    }

    /// <summary>
    /// NoInlining keeps each HubWindow reference inside its own small method, so SDK types are
    /// loaded only when that method is called, not when its caller is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string Probe() { return HubWindow.RuntimeVersion(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Open(string url) { HubWindow.Open(url); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CloseWindow() { if (ready) HubWindow.CloseAll(); }

    /// <summary>
    /// Rewrites the file only when its size differs from the embedded resource. The copy goes to a
    /// .tmp file first and then replaces the old file.
    /// </summary>
    static void Extract(string resource, string path) {
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
            if (s == null) throw new Exception("fichier " + resource + " absent de l'exe");
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length == s.Length) return;
            string tmp = path + ".tmp";
            using (var o = System.IO.File.Create(tmp)) s.CopyTo(o);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }
    }

    static readonly object Gate = new object();
}
