using System;
using System.Globalization;
using System.IO;

// Journal : une ligne datée par événement dans journal.txt (dossier local). Ne lève jamais.
static class Log {
    static readonly object Lock = new object();

    public static void Write(string text) {
        try {
            lock (Lock) {
                Directory.CreateDirectory(Program.LocalDir);
                File.AppendAllText(Path.Combine(Program.LocalDir, "journal.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + Environment.NewLine);
            }
        } catch { }
    }
}
