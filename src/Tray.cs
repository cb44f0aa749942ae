using System;
using System.Drawing;
using System.Windows.Forms;

// Icône près de l'horloge : ouvrir Frame, quitter. Son thread porte aussi les raccourcis
// clavier (la fenêtre des touches a besoin de sa boucle de messages).
static class Tray {
    static Control ui;
    static NotifyIcon icon;

    public static void Run() {
        ui = new Control();
        ui.CreateControl();
        IntPtr force = ui.Handle;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir Frame", null, delegate { Program.OpenWindow(Program.Port); });
        menu.Items.Add("Quitter", null, delegate { Program.RequestQuit(); });
        icon = new NotifyIcon { Text = Program.Caption, ContextMenuStrip = menu, Visible = true };
        try { icon.Icon = Icon.ExtractAssociatedIcon(Program.ExePath); } catch { icon.Icon = SystemIcons.Application; }
        icon.DoubleClick += delegate { Program.OpenWindow(Program.Port); };
        Hotkeys.Apply();
        Application.Run();
        icon.Visible = false;
        icon.Dispose();
    }

    // Depuis n'importe quel thread : termine la boucle de Run.
    public static void Quit() {
        OnUi(Application.ExitThread);
    }

    // Exécute l'action sur le thread de l'icône ; avant Run (mode test), tout de suite.
    public static void OnUi(Action action) {
        Control c = ui;
        if (c == null || !c.IsHandleCreated) { action(); return; }
        try { c.BeginInvoke(action); } catch (Exception e) { Log.Write("Icône : " + e.Message); }
    }
}
