// Stand-in : l'API Live Client Data du client League of Legends (https://127.0.0.1:2999/liveclientdata/).
// POST /liveclientdata/partie avec un scénario (la forme de allgamedata, plus `duree` en
// secondes et `resultat` "Win"/"Lose") lance une game ; allgamedata en répond : gameTime =
// secondes depuis ce POST, les événements dont l'EventTime est venu, GameEnd à `duree`.
// Quelques secondes après la fin, plus de réponse (404, comme un client sans game).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

static class League
{
    const double Lingers = 4;   // secondes de réponses après GameEnd (écran de fin)
    static readonly object Lock = new object();
    static JsonObject scenario;
    static DateTime started;

    public static void Handle(HttpListenerContext ctx, string path)
    {
        if (path == "partie" && ctx.Request.HttpMethod == "POST")
        {
            var o = JsonNode.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd()).AsObject();
            lock (Lock) { scenario = o; started = DateTime.UtcNow; }
            Program.Send(ctx.Response, 200, "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
            return;
        }
        JsonObject now = path == "allgamedata" ? Now() : null;
        if (now == null) { Program.Send(ctx.Response, 404, "application/json", Encoding.UTF8.GetBytes("{\"errorCode\":\"RESOURCE_NOT_FOUND\",\"httpStatus\":404}")); return; }
        Program.Send(ctx.Response, 200, "application/json", Encoding.UTF8.GetBytes(now.ToJsonString()));
    }

    // L'état de la game à cet instant, tiré du scénario.
    static JsonObject Now()
    {
        JsonObject s; double t;
        lock (Lock) { if (scenario == null) return null; s = scenario.DeepClone().AsObject(); t = (DateTime.UtcNow - started).TotalSeconds; }
        double end = (double)s["duree"];
        if (t > end + Lingers) return null;
        string result = (string)s["resultat"];
        s.Remove("duree"); s.Remove("resultat");
        t = Math.Min(t, end);
        s["gameData"]["gameTime"] = Math.Round(t, 3);
        var src = s["events"]["Events"].AsArray();
        var events = new JsonArray();
        int last = -1;
        foreach (var e in src)
            if ((double)e["EventTime"] <= t) { events.Add(e.DeepClone()); last = Math.Max(last, (int)e["EventID"]); }
        if (t >= end) events.Add(new JsonObject { ["EventID"] = last + 1, ["EventName"] = "GameEnd", ["EventTime"] = end, ["Result"] = result });
        s["events"]["Events"] = events;
        return s;
    }
}
