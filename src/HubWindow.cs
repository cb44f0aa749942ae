/*
 * Hosts the web hub in one WebView2 window drawn without a Windows title bar, running on its own
 * STA thread with its own message loop. Open starts that thread or, if a window already exists,
 * posts WM_RAISE to it; CloseAll sends WM_CLOSE from another thread; both coordinate through the
 * Gate lock and the static current and starting fields. The page drives the frame through string
 * web messages: window commands, and rectangles that become invisible Grip popups over the page.
 * Each Grip hands mouse presses to Windows as a caption or border hit, so the native move, resize
 * and system menu still work. Placement is read from and saved to a text file, and page fullscreen
 * strips the frame and covers the monitor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed class HubWindow : NativeWindow {
    // Une seule fenêtre à la fois : un deuxième clic remet au premier plan la fenêtre déjà ouverte
    // au lieu d'en ouvrir une autre.
    static readonly object Gate = new object();
    /// <summary>
    /// The window that currently owns the hub thread; set once the constructor succeeds and cleared
    /// in that thread's finally block, always under Gate.
    /// </summary>
    static HubWindow current;
    /// <summary>
    /// True from the moment Open reserves the thread until the window object exists, so a second
    /// Open in that gap returns instead of starting a second thread.
    /// </summary>
    static bool starting;

    /// <summary>
    /// Reports the installed WebView2 runtime version string without creating a window.
    /// </summary>
    public static string RuntimeVersion() { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }

    public static void Open(string url) {
        lock (Gate) {
            // Until Start has called CreateHandle, current exists but its Handle is zero, so the
            // raise message is skipped and the call simply returns.
            if (current != null) {
                IntPtr w = current.Handle;
                if (w != IntPtr.Zero) PostMessage(w, WM_RAISE, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            if (starting) return;
            starting = true;
        }
        // Everything below runs on the new thread: it builds the window, shows it, and stays in
        // Application.Run until WM_DESTROY calls Application.ExitThread.
        var t = new Thread(delegate () {
            HubWindow made = null;
            try {
                // Avant toute autre chose : les suites des await du moteur doivent revenir sur ce thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                made = new HubWindow(url);
                lock (Gate) { current = made; starting = false; }
                Wv2.WindowOpen = true;
                made.Start();
                // Runs a message loop with no form; it ends only through Application.ExitThread in
                // the WM_DESTROY handler.
                Application.Run();
            } catch (Exception ex) {
                Log.Write("Fenêtre : " + ex);
            } finally {
                // current is cleared only if it still points at this thread's window, and starting
                // is reset even when the constructor threw, so a later Open can try again.
                lock (Gate) { if (current == made) current = null; starting = false; }
                Wv2.WindowOpen = false;
            }
        });
        // WinForms message handling and the WebView2 COM objects need a single-threaded apartment,
        // and it must be set before Start.
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true; // ne retient pas l'arrêt du programme
        t.Name = "fenetre";
        t.Start();
    }

    // Terminaison propre demandée depuis un autre thread : le message passe par la boucle Windows.
    public static void CloseAll() {
        HubWindow w;
        lock (Gate) w = current;
        // Blocks for at most 3000 ms while the window's own thread handles WM_CLOSE, so placement
        // is saved and the engine closed on the thread that owns them.
        if (w != null && w.Handle != IntPtr.Zero) SendMessageTimeout(w.Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero, 0, 3000, IntPtr.Zero);
    }

    readonly string url;
    /// <summary>
    /// Primary-screen DPI divided by 96, used by Px to turn 96-DPI sizes into pixels; at 144 DPI it
    /// is 1.5.
    /// </summary>
    readonly float scale;
    CoreWebView2Controller ctl;
    Icon bigIcon, smallIcon;
    IntPtr bgBrush;
    /// <summary>
    /// Last non-maximized, non-minimized, non-fullscreen window rectangle in screen pixels; this is
    /// what SavePlacement writes.
    /// </summary>
    Rectangle normalRect;
    /// <summary>
    /// savedMax first carries the maximized flag read from the placement file, then, during
    /// fullscreen, whether the window was maximized before entering it.
    /// </summary>
    bool fullscreen, savedMax;
    int savedStyle;
    Rectangle savedRect;
    /// <summary>
    /// Last state string sent to the page; PostState sends only when the state differs from it.
    /// </summary>
    string lastState;

    /// <summary>
    /// Win32 message, style and flag values for the user32 and gdi32 calls below; WM_RAISE is a
    /// private message posted by Open and handled in WndProc.
    /// </summary>
    const int WM_MOVE = 0x0003, WM_SIZE = 0x0005, WM_SETFOCUS = 0x0007, WM_CLOSE = 0x0010,
        WM_DESTROY = 0x0002, WM_ERASEBKGND = 0x0014, WM_SETCURSOR = 0x0020, WM_MOUSEACTIVATE = 0x0021,
        WM_GETMINMAXINFO = 0x0024, WM_SETICON = 0x0080, WM_NCCALCSIZE = 0x0083,
        WM_NCLBUTTONDOWN = 0x00A1, WM_SYSCOMMAND = 0x0112,
        WM_LBUTTONDOWN = 0x0201, WM_LBUTTONDBLCLK = 0x0203, WM_RBUTTONUP = 0x0205, WM_RAISE = 0x8001,
        SIZE_RESTORED = 0, SIZE_MINIMIZED = 1,
        HTCAPTION = 0x2, HTTOP = 0xC, HTTOPLEFT = 0xD, SM_CYFRAME = 33, SM_CXPADDEDBORDER = 92,
        GWL_STYLE = -16, WS_OVERLAPPEDWINDOW = 0x00CF0000, WS_CLIPCHILDREN = 0x02000000,
        WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000,
        WS_POPUP = unchecked((int)0x80000000), WS_EX_LAYERED = 0x00080000, WS_EX_TOOLWINDOW = 0x00000080,
        WS_EX_NOACTIVATE = 0x08000000, CS_DBLCLKS = 0x0008, LWA_ALPHA = 0x2, MA_NOACTIVATE = 3,
        SW_HIDE = 0, SW_SHOWNORMAL = 1, SW_SHOWMAXIMIZED = 3, SW_MAXIMIZE = 3, SW_MINIMIZE = 6, SW_RESTORE = 9,
        SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010,
        SWP_FRAMECHANGED = 0x0020, SWP_SHOWWINDOW = 0x0040, SWP_NOOWNERZORDER = 0x0200,
        IDC_ARROW = 32512, IDC_SIZENWSE = 32642, IDC_SIZENS = 32645,
        SC_SIZE = 0xF000, SC_MOVE = 0xF010, SC_MAXIMIZE = 0xF030, SC_RESTORE = 0xF120,
        MF_ENABLED = 0, MF_GRAYED = 1, TPM_RIGHTBUTTON = 0x0002, TPM_RETURNCMD = 0x0100;

    /// <summary>
    /// These structures are read from and written back to the lParam pointers of WM_GETMINMAXINFO
    /// and WM_NCCALCSIZE, so their field order must match the Win32 layouts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    struct MINMAXINFO {
        public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    struct NCCALCSIZE_PARAMS { public RECT rgrc0, rgrc1, rgrc2; public IntPtr lppos; }

    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT r);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hwnd, ref POINT p);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr hwnd, int msg, IntPtr w, IntPtr l, uint flags, uint timeout, IntPtr result);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] static extern IntPtr SetCursor(IntPtr cursor);
    [DllImport("user32.dll")] static extern IntPtr LoadCursor(IntPtr instance, int name);
    [DllImport("user32.dll")] static extern IntPtr GetSystemMenu(IntPtr hwnd, bool revert);
    [DllImport("user32.dll")] static extern bool EnableMenuItem(IntPtr menu, uint item, uint flags);
    [DllImport("user32.dll")] static extern int TrackPopupMenu(IntPtr menu, uint flags, int x, int y, int reserved, IntPtr hwnd, IntPtr rect);
    [DllImport("user32.dll")] static extern int FillRect(IntPtr hdc, ref RECT r, IntPtr brush);
    [DllImport("gdi32.dll")] static extern IntPtr CreateSolidBrush(int color);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);

    HubWindow(string url) {
        this.url = url;
        // Reads the DPI of a screen device context; every Px size below depends on this value.
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Default size is 1420 by 900 at 96 DPI, shrunk to the working area and centred in it:
        // with a 1920 by 1040 working area at the origin this gives 1420 by 900 at X 250, Y 70.
        Size def = new Size(Math.Min(Px(1420), wa.Width), Math.Min(Px(900), wa.Height));
        normalRect = new Rectangle(wa.Left + (wa.Width - def.Width) / 2, wa.Top + (wa.Height - def.Height) / 2, def.Width, def.Height);
        savedMax = false;
        // A valid saved placement overrides the centred default and can set savedMax.
        LoadPlacement();
    }

    int Px(double v) { return (int)Math.Round(v * scale); }

    void Start() {
        // Le client est peint de la couleur de fond en attendant la première image du moteur.
        bgBrush = CreateSolidBrush(0x110C0C);
        var cp = new CreateParams {
            Caption = "Frame", Style = WS_OVERLAPPEDWINDOW | WS_CLIPCHILDREN, X = normalRect.X,
            Y = normalRect.Y, Width = normalRect.Width, Height = normalRect.Height
        };
        CreateHandle(cp);
        try {
            bigIcon = Icon.ExtractAssociatedIcon(Program.ExePath);
            smallIcon = new Icon(bigIcon, SystemInformation.SmallIconSize);
            SendMessage(Handle, WM_SETICON, (IntPtr)1, bigIcon.Handle);   // ICON_BIG  (barre des tâches)
            SendMessage(Handle, WM_SETICON, IntPtr.Zero, smallIcon.Handle); // ICON_SMALL (coin de la fenêtre)
        } catch { }
        Desktop.SetWindowAumid(Handle, Program.TestMode ? Wv2.Aumid + ".Test" : Wv2.Aumid);
        // SWP_FRAMECHANGED makes Windows send WM_NCCALCSIZE again, so the frame without title bar
        // applies before the window is first shown.
        SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        ShowWindow(Handle, savedMax ? SW_SHOWMAXIMIZED : SW_SHOWNORMAL);
        // A window launched minimized is restored so the hub is actually visible.
        if (IsIconic(Handle)) ShowWindow(Handle, SW_RESTORE);
        SetForegroundWindow(Handle);
        // Returns at the first await; the rest of engine setup continues later on this thread
        // through the synchronization context set in Open.
        InitWebView();
    }

    async void InitWebView() {
        try {
            // The engine's user data folder lives under Program.LocalDir, separate from any
            // installed browser profile.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.LocalDir, "webview2-donnees"));
            if (Handle == IntPtr.Zero) return; // fenêtre refermée entre-temps
            // The controller is hosted inside this window's handle; the zero-handle checks around
            // the awaits cover a window destroyed while waiting.
            ctl = await env.CreateCoreWebView2ControllerAsync(Handle);
            if (Handle == IntPtr.Zero) { ctl.Close(); return; }
            ctl.DefaultBackgroundColor = Color.FromArgb(0x0C, 0x0C, 0x11);
            ctl.Bounds = ClientRect();
            var core = ctl.CoreWebView2;
            var st = core.Settings;
            st.AreDevToolsEnabled = false;
            st.IsStatusBarEnabled = false;
            st.IsGeneralAutofillEnabled = false;
            st.IsPasswordAutosaveEnabled = false;
            st.IsSwipeNavigationEnabled = false;
            core.ContextMenuRequested += delegate (object s, CoreWebView2ContextMenuRequestedEventArgs a) {
                // The engine's context menu is suppressed except over editable fields or selected
                // text.
                if (!a.ContextMenuTarget.IsEditable && !a.ContextMenuTarget.HasSelection) a.Handled = true;
            };
            core.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; OpenExternal(a.Uri); };
            core.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs a) {
                // Any navigation outside the hub URL is cancelled here and, when it is http or
                // https, handed to the default browser instead.
                if (!IsHub(a.Uri)) { a.Cancel = true; OpenExternal(a.Uri); }
            };
            core.WebMessageReceived += OnMessage;
            // Page fullscreen requests, such as a video going fullscreen, switch the native window
            // through SetFullscreen.
            core.ContainsFullScreenElementChanged += (object s, object a) => SetFullscreen(ctl.CoreWebView2.ContainsFullScreenElement);
            core.ProcessFailed += delegate (object s, CoreWebView2ProcessFailedEventArgs a) {
                Log.Write("Fenêtre : processus du moteur arrêté (" + a.ProcessFailedKind + ").");
                // Only a renderer that exited or stopped responding triggers a reload; other
                // failure kinds are just logged.
                if (a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                    || a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                    try { ctl.CoreWebView2.Reload(); } catch { }
            };
            core.Navigate(url);
            // Focus moves into the engine only when this window is already in front, so a
            // background open does not take keyboard focus.
            if (GetForegroundWindow() == Handle) ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        } catch (Exception ex) {
            Log.Write("Fenêtre : WebView2 en échec (" + ex.Message + "), fenêtre Chrome.");
            // When the engine cannot start, the hub opens in a Chrome window instead and this
            // window posts its own WM_CLOSE.
            Program.OpenChromeWindow(url);
            if (Handle != IntPtr.Zero) PostMessage(Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Case-insensitive prefix match against the starting URL; about:blank also counts as hub so
    /// blank pages are not sent to the browser.
    /// </summary>
    bool IsHub(string uri) { return uri != null && (uri.StartsWith(url, StringComparison.OrdinalIgnoreCase) || uri == "about:blank"); }

    static void OpenExternal(string uri) {
        Uri u;
        // Anything that is not an absolute http or https address is dropped without opening
        // anything.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http")) return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }

    Rectangle ClientRect() {
        RECT r; GetClientRect(Handle, out r);
        return new Rectangle(0, 0, r.Right - r.Left, r.Bottom - r.Top);
    }

    // ── état de la fenêtre ────────────────────────────────────────────────────────

    string PlacementFile { get { return Path.Combine(Program.LocalDir, "fenetre.txt"); } }

    /// <summary>
    /// The file holds "X Y WIDTH HEIGHT max|normal", for example "120 80 1420 900 max". Any read or
    /// parse failure, or fewer than four fields, leaves the centred default in place.
    /// </summary>
    void LoadPlacement() {
        try {
            if (!File.Exists(PlacementFile)) return;
            string[] v = File.ReadAllText(PlacementFile).Trim().Split(' ');
            Rectangle r = new Rectangle(int.Parse(v[0], CultureInfo.InvariantCulture), int.Parse(v[1], CultureInfo.InvariantCulture), int.Parse(v[2], CultureInfo.InvariantCulture), int.Parse(v[3], CultureInfo.InvariantCulture));
            bool visible = false;
            foreach (Screen sc in Screen.AllScreens) {
                Rectangle i = Rectangle.Intersect(sc.WorkingArea, r);
                // The saved rectangle is kept only if some working area shows at least 200 by 120
                // pixels of it, so a window saved on an unplugged monitor reopens centred.
                if (i.Width >= 200 && i.Height >= 120) visible = true;
            }
            // Uses the same minimum size as WM_GETMINMAXINFO; at scale 1.5 that is 1140 by 780
            // pixels.
            if (!visible || r.Width < Px(760) || r.Height < Px(520)) return;
            normalRect = r;
            savedMax = v.Length > 4 && v[4] == "max";
        } catch { }
    }

    void SavePlacement() {
        try {
            // While fullscreen the window is restored, so IsZoomed would read false; savedMax
            // holds the maximized state from before.
            bool max = fullscreen ? savedMax : IsZoomed(Handle);
            File.WriteAllText(PlacementFile, string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}", normalRect.X, normalRect.Y, normalRect.Width, normalRect.Height, max ? "max" : "normal"));
        } catch { }
    }

    // ── gestion des messages Win32 ────────────────────────────────────────────────

    protected override void WndProc(ref Message m) {
        switch (m.Msg) {
            case WM_NCCALCSIZE:
                // Seulement si wParam vaut TRUE : la zone cliente est recalculée sans barre de titre.
                if (m.WParam != IntPtr.Zero) {
                    // In fullscreen the whole window rectangle becomes client area, with no border
                    // at all.
                    if (fullscreen) { m.Result = IntPtr.Zero; return; }
                    var p = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                    int top = p.rgrc0.Top;
                    // The base handler computes the standard side and bottom borders and also
                    // lowers the top for a title bar; that top is then replaced below.
                    base.WndProc(ref m); // bordures latérales et basse de Windows
                    p = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                    // Le haut garde sa valeur d'origine ; maximisée, la fenêtre déborde de l'écran de l'épaisseur du cadre.
                    p.rgrc0.Top = top + (IsZoomed(Handle) ? GetSystemMetrics(SM_CYFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER) : 0);
                    Marshal.StructureToPtr(p, m.LParam, false);
                    m.Result = IntPtr.Zero;
                    return;
                }
                break;
            case WM_ERASEBKGND:
                RECT cr; GetClientRect(Handle, out cr);
                // wParam is the device context to paint; returning 1 tells Windows the background
                // is already erased.
                FillRect(m.WParam, ref cr, bgBrush);
                m.Result = (IntPtr)1;
                return;
            case WM_GETMINMAXINFO:
                var mm = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));
                // Minimum drag size of 760 by 520 at 96 DPI, the same threshold LoadPlacement
                // applies.
                mm.ptMinTrackSize.X = Px(760);
                mm.ptMinTrackSize.Y = Px(520);
                Marshal.StructureToPtr(mm, m.LParam, false);
                m.Result = IntPtr.Zero;
                return;
            case WM_SIZE:
                base.WndProc(ref m);
                // wParam carries the size kind, such as SIZE_RESTORED or SIZE_MINIMIZED.
                OnSized((int)m.WParam);
                return;
            case WM_MOVE:
                base.WndProc(ref m);
                if (!IsZoomed(Handle) && !IsIconic(Handle) && !fullscreen) normalRect = WindowRect();
                // Lets the engine know the host window moved.
                if (ctl != null) ctl.NotifyParentWindowPositionChanged();
                // Grips are separate popup windows positioned in screen coordinates, so they must
                // follow every move.
                PlaceGrips();
                return;
            case WM_SETFOCUS:
                base.WndProc(ref m);
                // Le focus revient au moteur quand la fenêtre le reçoit.
                if (ctl != null) try { ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { }
                return;
            case WM_RAISE: // un deuxième clic : on remet au premier plan au lieu de doubler
                if (IsIconic(Handle)) ShowWindow(Handle, SW_RESTORE);
                SetForegroundWindow(Handle);
                return;
            case WM_CLOSE:
                // Placement is saved here, while the handle still exists to query its maximized
                // state.
                SavePlacement();
                foreach (Grip g in grips) g.DestroyHandle();
                grips.Clear();
                try { if (ctl != null) ctl.Close(); } catch { }
                ctl = null;
                // Destroying the handle directly leads to WM_DESTROY below.
                DestroyHandle();
                return;
            case WM_DESTROY:
                base.WndProc(ref m);
                if (bgBrush != IntPtr.Zero) { DeleteObject(bgBrush); bgBrush = IntPtr.Zero; }
                if (smallIcon != null) smallIcon.Dispose();
                if (bigIcon != null) bigIcon.Dispose();
                // Ends Application.Run on this thread, which lets the finally block in Open clear
                // current.
                Application.ExitThread();
                return;
        }
        base.WndProc(ref m);
    }

    void OnSized(int kind) {
        // Taille normale retenue pour la prochaine ouverture.
        if (kind == SIZE_RESTORED && !fullscreen) normalRect = WindowRect();
        if (ctl != null) {
            // The engine is hidden while minimized and resized to the client area otherwise.
            ctl.IsVisible = (kind != SIZE_MINIMIZED);
            if (kind != SIZE_MINIMIZED) ctl.Bounds = ClientRect();
        }
        PlaceGrips();
        PostState();
    }

    Rectangle WindowRect() { RECT r; GetWindowRect(Handle, out r); return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom); }

    // ── messages de la page ────────────────────────────────────────────────────────

    // Les zones d'accrochage arrivent après "zones", une entrée "c X Y LARGEUR HAUTEUR" par élément, séparées par ";".
    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        // Messages from pages outside the hub are ignored.
        if (!IsHub(e.Source)) return;
        string d;
        try { d = e.TryGetWebMessageAsString(); } catch { return; }
        if (d == null) return;
        if (d == "min") ShowWindow(Handle, SW_MINIMIZE);
        else if (d == "max") ToggleMax();
        else if (d == "close") PostMessage(Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        else if (d == "state") { lastState = null; PostState(); }
        else if (d.StartsWith("zones")) SetZones(d.Substring(5));
    }

    // Double-clic sur une zone de titre, ou demande de la page.
    public void ToggleMax() {
        // Maximized windows are restored and any other state is maximized.
        ShowWindow(Handle, IsZoomed(Handle) ? SW_RESTORE : SW_MAXIMIZE);
    }

    // Indique à la page l'état maximisé ou normal, une fois par changement.
    void PostState() {
        if (ctl == null) return;
        string s = IsZoomed(Handle) ? "max" : "normal";
        // A state already sent is not sent again, so repeated WM_SIZE messages do not flood the
        // page.
        if (s == lastState) return;
        lastState = s;
        try { ctl.CoreWebView2.PostWebMessageAsString(s); } catch { }
    }

    // ── zones d'accrochage (déplacement, redimensionnement) ───────────────────────

    readonly List<Grip> grips = new List<Grip>();
    List<KeyValuePair<int, Rectangle>> zones = new List<KeyValuePair<int, Rectangle>>();

    void SetZones(string spec) {
        var list = new List<KeyValuePair<int, Rectangle>>();
        foreach (string e in spec.Split(';')) {
            string[] p = e.Trim().Split(' ');
            if (p.Length != 5) continue;
            // Letters map to hit codes: c to HTCAPTION, t to HTTOP, l to HTTOPLEFT; any other
            // letter, a count other than five parts, a bad number or a zero or negative size skips
            // that entry.
            int kind = p[0] == "c" ? HTCAPTION : (p[0] == "t" ? HTTOP : (p[0] == "l" ? HTTOPLEFT : 0));
            if (kind == 0) continue;
            int x, y, w, h;
            if (!int.TryParse(p[1], out x) || !int.TryParse(p[2], out y) || !int.TryParse(p[3], out w) || !int.TryParse(p[4], out h)) continue;
            if (w <= 0 || h <= 0) continue;
            list.Add(new KeyValuePair<int, Rectangle>(kind, new Rectangle(x, y, w, h)));
            // At most twelve zones are kept; later entries are ignored.
            if (list.Count >= 12) break;
        }
        zones = list;
        while (grips.Count < zones.Count) grips.Add(new Grip(this));
        PlaceGrips();
    }

    void PlaceGrips() {
        if (Handle == IntPtr.Zero) return;
        bool zoomed = IsZoomed(Handle);
        bool drag = !IsIconic(Handle) && !fullscreen && IsWindowVisible(Handle);
        // Zone coordinates are relative to the client area; with the client origin at screen (300,
        // 200), zone "c 0 0 800 32" becomes a grip at (300, 200) sized 800 by 32.
        POINT origin = new POINT(); ClientToScreen(Handle, ref origin);
        for (int i = 0; i < grips.Count; i++) {
            // Nothing is shown while minimized, hidden or fullscreen, and a maximized window keeps
            // only its caption grips, so its edges cannot be resized.
            bool on = drag && i < zones.Count && (!zoomed || zones[i].Key == HTCAPTION);
            if (!on) { grips[i].Place(Rectangle.Empty, 0, false); continue; }
            Rectangle r = zones[i].Value;
            grips[i].Place(new Rectangle(origin.X + r.X, origin.Y + r.Y, r.Width, r.Height), zones[i].Key, true);
        }
    }

    public void StartNc(int hit) {
        SetForegroundWindow(Handle);
        POINT p; GetCursorPos(out p);
        // Releasing capture before sending WM_NCLBUTTONDOWN with a hit code lets Windows run its
        // own move or resize loop, as if the press landed on the real caption or border.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)hit, MakeLParam(p.X, p.Y));
    }

    public void ShowSystemMenu() {
        POINT p; GetCursorPos(out p);
        // Passing false returns the window's own system menu, which is changed in place before
        // being shown.
        IntPtr m = GetSystemMenu(Handle, false);
        if (m == IntPtr.Zero) return;
        bool z = IsZoomed(Handle);
        EnableMenuItem(m, SC_RESTORE, (uint)(z ? MF_ENABLED : MF_GRAYED));
        EnableMenuItem(m, SC_MOVE, (uint)(z ? MF_GRAYED : MF_ENABLED)); // ni déplacer ni redimensionner une fenêtre maximisée
        EnableMenuItem(m, SC_SIZE, (uint)(z ? MF_GRAYED : MF_ENABLED));
        EnableMenuItem(m, SC_MAXIMIZE, (uint)(z ? MF_GRAYED : MF_ENABLED));
        SetForegroundWindow(Handle);
        // TPM_RETURNCMD makes the menu return the chosen command instead of sending it; zero means
        // nothing was chosen.
        int cmd = TrackPopupMenu(m, TPM_RETURNCMD | TPM_RIGHTBUTTON, p.X, p.Y, 0, Handle, IntPtr.Zero);
        // The command is then posted as WM_SYSCOMMAND so Windows carries it out as it would from a
        // real title bar.
        if (cmd != 0) PostMessage(Handle, WM_SYSCOMMAND, (IntPtr)cmd, IntPtr.Zero);
    }

    static IntPtr MakeLParam(int x, int y) {
        // Packs both coordinates into 16-bit words; negative screen coordinates survive the mask,
        // for example x -10 and y 20 give 0x0014FFF6.
        return (IntPtr)(((y & 0xFFFF) << 16) | (x & 0xFFFF));
    }

    // ── plein écran demandé par la page ───────────────────────────────────────────

    void SetFullscreen(bool on) {
        if (on == fullscreen) return;
        if (on) {
            savedMax = IsZoomed(Handle);
            // A maximized window is restored first so that savedRect holds the normal rectangle
            // rather than the maximized one.
            if (savedMax) ShowWindow(Handle, SW_RESTORE);
            savedRect = WindowRect();
            savedStyle = GetWindowLong(Handle, GWL_STYLE);
            fullscreen = true; // avant WM_NCCALCSIZE, qui ne laisse alors aucun cadre
            SetWindowLong(Handle, GWL_STYLE, savedStyle & ~(WS_CAPTION | WS_THICKFRAME));
            Rectangle m = Screen.FromHandle(Handle).Bounds;
            // Covers the monitor's full bounds rather than its working area, so the taskbar is
            // covered too.
            SetWindowPos(Handle, IntPtr.Zero, m.X, m.Y, m.Width, m.Height, SWP_NOZORDER | SWP_NOOWNERZORDER | SWP_FRAMECHANGED);
        } else {
            fullscreen = false;
            SetWindowLong(Handle, GWL_STYLE, savedStyle);
            SetWindowPos(Handle, IntPtr.Zero, savedRect.X, savedRect.Y, savedRect.Width, savedRect.Height, SWP_NOZORDER | SWP_NOOWNERZORDER | SWP_FRAMECHANGED);
            // Re-maximizes only if the window was maximized before fullscreen started.
            if (savedMax) ShowWindow(Handle, SW_MAXIMIZE);
        }
        if (ctl != null) ctl.Bounds = ClientRect();
        PlaceGrips();
    }

    // Fenêtre transparente posée sur une zone de la page : elle transmet clics et curseur au cadre Windows.
    sealed class Grip : NativeWindow {
        readonly HubWindow owner;
        bool visible;
        /// <summary>
        /// Hit code from the page zone; it chooses the cursor and what a click does.
        /// </summary>
        int hit = HTCAPTION;
        /// <summary>
        /// Last rectangle placed, used to skip repeated SetWindowPos calls when nothing moved.
        /// </summary>
        Rectangle at = Rectangle.Empty;

        public Grip(HubWindow owner) {
            this.owner = owner;
            // A popup with the hub as owner stays above it; WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW
            // keep it from taking focus or showing in the taskbar, and CS_DBLCLKS enables
            // double-click messages.
            CreateHandle(new CreateParams {
                Style = WS_POPUP, ExStyle = WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
                Parent = owner.Handle, ClassStyle = CS_DBLCLKS
            });
            // An alpha of 1 out of 255 keeps the grip nearly invisible while it still receives the
            // mouse messages handled below.
            SetLayeredWindowAttributes(Handle, 0, 1, LWA_ALPHA);
        }

        public void Place(Rectangle r, int kind, bool show) {
            if (!show) {
                if (visible) ShowWindow(Handle, SW_HIDE);
                visible = false;
                return;
            }
            hit = kind;
            // The window is repositioned when its rectangle changed or when it was hidden, since
            // SWP_SHOWWINDOW also shows it again.
            if (r != at || !visible) {
                at = r;
                SetWindowPos(Handle, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW | SWP_NOOWNERZORDER);
            }
            visible = true;
        }

        protected override void WndProc(ref Message m) {
            switch (m.Msg) {
                case WM_MOUSEACTIVATE:
                    // Clicking a grip does not activate it, so focus stays with the hub window.
                    m.Result = (IntPtr)MA_NOACTIVATE;
                    return;
                case WM_SETCURSOR:
                    // Top edges get the vertical resize cursor, the top-left corner the diagonal
                    // one, captions the arrow.
                    SetCursor(LoadCursor(IntPtr.Zero, hit == HTTOP ? IDC_SIZENS : (hit == HTTOPLEFT ? IDC_SIZENWSE : IDC_ARROW)));
                    m.Result = (IntPtr)1;
                    return;
                case WM_LBUTTONDOWN:
                    // Every grip kind starts the native drag; the hit code decides whether Windows
                    // moves or resizes.
                    owner.StartNc(hit);
                    return;
                case WM_LBUTTONDBLCLK:
                    // Double-click and right-click act only on caption grips; edge grips ignore
                    // them.
                    if (hit == HTCAPTION) owner.ToggleMax();
                    return;
                case WM_RBUTTONUP:
                    if (hit == HTCAPTION) owner.ShowSystemMenu();
                    return;
            }
            base.WndProc(ref m);
        }
    }
}
