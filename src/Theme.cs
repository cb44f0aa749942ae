/*
 * Accepts an uploaded background image, checks its declared type, size and leading bytes, and
 * stores it in the data folder as theme plus its extension. It then records that file name in
 * settings, which ImagePath reads back and TypeOf turns into a content type for serving. SaveImage
 * returns null on success and a French error message otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

// Thème « image » : l'image de fond choisie par le joueur, envoyée par la page, gardée dans le
// dossier de données (theme.png, .jpg ou .webp) et servie par /theme/perso.
static class Theme {
    const int MaxBytes = 8 * 1024 * 1024;

    public static string SaveImage(HttpListenerRequest req) {
        string type = (req.ContentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
        string ext = type == "image/png" ? ".png" : type == "image/jpeg" ? ".jpg" : type == "image/webp" ? ".webp" : null;
        if (ext == null) return "Image refusée : PNG, JPEG ou WebP seulement.";
        // ContentLength64 is -1 when the body length is unknown, so this check only rejects
        // declared sizes; the read loop below still counts the bytes actually received.
        if (req.ContentLength64 > MaxBytes) return "Image trop lourde : 8 Mo au maximum.";
        var data = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int n;
        while ((n = req.InputStream.Read(buffer, 0, buffer.Length)) > 0) {
            data.Write(buffer, 0, n);
            if (data.Length > MaxBytes) return "Image trop lourde : 8 Mo au maximum.";
        }
        byte[] b = data.ToArray();
        // Les premiers octets doivent dire la même chose que le type annoncé.
        bool ok = ext == ".png" ? Starts(b, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)
            : ext == ".jpg" ? Starts(b, 0, 0xFF, 0xD8, 0xFF)
            : Starts(b, 0, 0x52, 0x49, 0x46, 0x46) && Starts(b, 8, 0x57, 0x45, 0x42, 0x50); // RIFF....WEBP
        if (!ok) return "Ce fichier n'est pas une image " + ext.Substring(1).ToUpperInvariant() + " valide.";
        // The previous file is found before writing, so that switching from theme.png to theme.jpg
        // deletes the stale PNG; with the same extension the new bytes overwrite it.
        string file = Path.Combine(Program.DataDir, "theme" + ext), old = ImagePath();
        try {
            File.WriteAllBytes(file, b);
            if (old != null && old != file) File.Delete(old);
        } catch (Exception e) { Log.Write("Image du thème : " + e.Message); return "Impossible d'enregistrer l'image : " + e.Message; }
        // Settings change only after both the write and the delete succeeded, so a failure leaves
        // the stored theme name as it was.
        Settings.SetInternal("themeImage", Path.GetFileName(file));
        Settings.SetInternal("theme", "image");
        Log.Write("Image du thème enregistrée (" + b.Length + " octets).");
        return null;
    }

    static bool Starts(byte[] b, int at, params int[] magic) {
        // The length test runs before any indexing, so a 10-byte file fails the WebP check, which
        // reads up to offset 11, instead of throwing.
        return b.Length >= at + magic.Length && magic.Select((m, i) => b[at + i] == m).All(x => x);
    }

    public static string ImagePath() {
        string name = Settings.Str("themeImage");
        if (string.IsNullOrEmpty(name)) return null;
        // GetFileName drops any folder part of the stored name, so the path always stays directly
        // inside DataDir.
        string file = Path.Combine(Program.DataDir, Path.GetFileName(name));
        return File.Exists(file) ? file : null;
    }

    public static string TypeOf(string path) {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Any other extension, .png included, is served as PNG.
        return ext == ".jpg" ? "image/jpeg" : ext == ".webp" ? "image/webp" : "image/png";
    }
}
