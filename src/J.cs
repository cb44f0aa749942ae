/*
 * Thin helpers over JavaScriptSerializer: JSON objects become Dictionary<string, object> and
 * arrays object[]. The getters turn missing keys, null dictionaries and mistyped values into null
 * or a default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

// JSON : des Dictionary<string, object> et des object[], lus et écrits par le
// sérialiseur du .NET Framework. Chaque lecteur accepte un dictionnaire null.
static class J {
    /// <summary>
    /// A new serializer per call, with the length cap lifted and nesting allowed to 200 levels.
    /// </summary>
    static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 }; }

    public static Dictionary<string, object> New(params object[] keyValues) {
        var d = new Dictionary<string, object>();
        // Arguments are read as key/value pairs; an odd trailing key is dropped, so New("a", 1,
        // "b") gives {a: 1}.
        for (int i = 0; i + 1 < keyValues.Length; i += 2) d[(string)keyValues[i]] = keyValues[i + 1];
        return d;
    }

    public static object Read(string json) { return Serializer().DeserializeObject(json); }
    public static Dictionary<string, object> Obj(string json) {
        // Malformed JSON and a top-level value that is not an object both give null.
        try { return Read(json) as Dictionary<string, object>; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
    }
    public static string Write(object value) { return Serializer().Serialize(value); }

    public static object Get(Dictionary<string, object> d, string k) {
        object v; return d != null && k != null && d.TryGetValue(k, out v) ? v : null;
    }
    public static string Str(Dictionary<string, object> d, string k) {
        object v = Get(d, k);
        // Non-strings go through invariant Convert.ToString: 2.5 gives "2.5" and true gives
        // "True".
        return v == null ? null : v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
    }
    public static double Num(Dictionary<string, object> d, string k, double def = 0) {
        object v = Get(d, k);
        // Booleans are refused rather than read as 1 or 0; strings are parsed with a dot, so "3.5"
        // gives 3.5 and "abc" gives def.
        if (v == null || v is bool) return def;
        try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return def; }
    }
    public static bool Bool(Dictionary<string, object> d, string k, bool def = false) {
        object v = Get(d, k); return v is bool ? (bool)v : def;
    }
    public static Dictionary<string, object> D(Dictionary<string, object> d, string k) { return Get(d, k) as Dictionary<string, object>; }
    public static object[] A(Dictionary<string, object> d, string k) {
        object v = Get(d, k);
        if (v is object[]) return (object[])v;
        var list = v as System.Collections.IEnumerable;
        // Strings and dictionaries are enumerable but rejected here; any other collection is
        // copied into an object[].
        if (list == null || v is string || v is Dictionary<string, object>) return null;
        var r = new List<object>(); foreach (object o in list) r.Add(o); return r.ToArray();
    }
    public static List<object> List(Dictionary<string, object> d, string k) {
        // Always a new list, empty when the key is missing, so callers can iterate or count
        // without null checks.
        object[] a = A(d, k); return a == null ? new List<object>() : new List<object>(a);
    }
}
