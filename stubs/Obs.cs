// Stand-in : OBS Studio piloté par obs-websocket 5 (JSON sur WebSocket, sous-protocole
// obswebsocket.json). Hello/Identify avec le défi SHA-256 quand le config.json
// d'obs-websocket donné par --obs-config le demande (mauvais mot de passe : fermeture 4009).
// Seules les requêtes que Frame envoie sont servies ; les autres : erreur 204.
// Enregistrements et replays = vraies vidéos mp4 de la durée écoulée, dans le dossier
// d'enregistrement ; après SaveReplayBuffer, l'événement ReplayBufferSaved.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static class Obs
{
    public static string ConfigFile;
    const int Outputs = 1 << 6;   // EventSubscription.Outputs
    static readonly string[] Known = { "GetVersion", "SetCurrentProfile", "SetCurrentSceneCollection", "SetRecordDirectory",
        "SetCurrentProgramScene", "SetInputSettings", "SetProfileParameter", "StartRecord", "StopRecord",
        "StartReplayBuffer", "StopReplayBuffer", "SaveReplayBuffer" };
    static readonly object Lock = new object();
    static readonly Dictionary<string, string> State = new Dictionary<string, string>();   // profil, collection, scène…
    static readonly Dictionary<string, JsonObject> Inputs = new Dictionary<string, JsonObject>();
    static string recordDir = Path.Combine(Path.GetTempPath(), "obs-stub");
    static DateTime? recording, replay;
    static double replaySeconds = 20;
    static readonly List<Client> Clients = new List<Client>();

    sealed class Client
    {
        public WebSocket Ws; public int Subs; public readonly SemaphoreSlim Out = new SemaphoreSlim(1);
        public async Task Send(int op, JsonObject d)
        {
            byte[] b = Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString());
            await Out.WaitAsync();
            try { await Ws.SendAsync(b, WebSocketMessageType.Text, true, CancellationToken.None); } finally { Out.Release(); }
        }
    }

    static string B64Sha(string s) { return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(s))); }

    public static async Task Serve(HttpListenerContext ctx)
    {
        string proto = ctx.Request.Headers["Sec-WebSocket-Protocol"] == null ? null : "obswebsocket.json";
        var c = new Client { Ws = (await ctx.AcceptWebSocketAsync(proto)).WebSocket };
        var conf = ConfigFile != null && File.Exists(ConfigFile) ? JsonNode.Parse(File.ReadAllText(ConfigFile)) : null;
        string password = conf != null && (bool?)conf["auth_required"] == true ? (string)conf["server_password"] : null;
        string salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var hello = new JsonObject { ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1 };
        if (password != null) hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
        await c.Send(0, hello);
        try
        {
            var id = await Receive(c.Ws);
            // Unlike obs-websocket, which closes the connection when the rpcVersion sent in
            // Identify is unsupported, this stub never reads that field and always negotiates
            // version 1.
            if (id == null || (int)id["op"] != 1) { await c.Ws.CloseAsync((WebSocketCloseStatus)4007, "Not identified.", CancellationToken.None); return; }
            if (password != null && (string)id["d"]["authentication"] != B64Sha(B64Sha(password + salt) + challenge))
            { await c.Ws.CloseAsync((WebSocketCloseStatus)4009, "Authentication failed.", CancellationToken.None); return; }
            c.Subs = (int?)id["d"]["eventSubscriptions"] ?? 0x7FF;
            await c.Send(2, new JsonObject { ["negotiatedRpcVersion"] = 1 });
            lock (Clients) Clients.Add(c);
            for (JsonNode m; (m = await Receive(c.Ws)) != null;)
                if ((int)m["op"] == 6) await Request(c, m["d"].AsObject());
        }
        catch (WebSocketException) { }
        finally { lock (Clients) Clients.Remove(c); c.Ws.Dispose(); }
    }

    static async Task<JsonNode> Receive(WebSocket ws)
    {
        var buf = new byte[65536]; var all = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); return null; }
            all.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(all.ToArray());
    }

    static async Task Request(Client c, JsonObject d)
    {
        string type = (string)d["requestType"];
        var data = d["requestData"] as JsonObject ?? new JsonObject();
        int code = 100; var res = new JsonObject(); string saved = null;
        DateTime now = DateTime.Now;
        lock (Lock)
            switch (Array.IndexOf(Known, type) < 0 ? "" : type)
            {
                case "GetVersion":
                    res = new JsonObject { ["obsVersion"] = "31.0.0", ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1,
                        ["availableRequests"] = new JsonArray(Known.Select(k => (JsonNode)k).ToArray()), ["platform"] = "stub" };
                    break;
                // This stub stores any name it is given, whereas real OBS answers a profile, scene
                // collection or scene that does not exist with a not-found error.
                case "SetCurrentProfile": State["profile"] = (string)data["profileName"]; break;
                case "SetCurrentSceneCollection": State["collection"] = (string)data["sceneCollectionName"]; break;
                case "SetCurrentProgramScene": State["scene"] = (string)data["sceneName"]; break;
                case "SetRecordDirectory": recordDir = (string)data["recordDirectory"]; break;
                // This stub replaces the stored settings whole and accepts an input name that does
                // not exist; real OBS merges the new settings into the existing ones unless
                // overlay is false, and rejects an unknown input.
                case "SetInputSettings": Inputs[(string)data["inputName"]] = data["inputSettings"].DeepClone().AsObject(); break;
                case "SetProfileParameter":
                    State[data["parameterCategory"] + "." + data["parameterName"]] = (string)data["parameterValue"];
                    if ((string)data["parameterCategory"] == "SimpleOutput" && (string)data["parameterName"] == "RecRBTime")
                        replaySeconds = double.Parse((string)data["parameterValue"]);
                    break;
                case "StartRecord": if (recording != null) code = 500; else recording = now; break;
                case "StopRecord":
                    if (recording == null) { code = 501; break; }
                    string path = Path.Combine(recordDir, recording.Value.ToString("yyyy-MM-dd HH-mm-ss") + ".mp4");
                    Program.MakeVideo(path, (now - recording.Value).TotalSeconds);
                    recording = null;
                    res["outputPath"] = path;
                    break;
                case "StartReplayBuffer": if (replay != null) code = 500; else replay = now; break;
                case "StopReplayBuffer": if (replay == null) code = 501; else replay = null; break;
                case "SaveReplayBuffer":
                    if (replay == null) { code = 501; break; }
                    saved = Path.Combine(recordDir, "Replay " + now.ToString("yyyy-MM-dd HH-mm-ss") + ".mp4");
                    Program.MakeVideo(saved, Math.Min(replaySeconds, (now - replay.Value).TotalSeconds));
                    break;
                default: code = 204; break;
            }
        var status = new JsonObject { ["result"] = code == 100, ["code"] = code };
        if (code != 100) status["comment"] = code == 204 ? "Your request type is not valid." : code == 500 ? "The output is running." : "The output is not running.";
        await c.Send(7, new JsonObject { ["requestType"] = type, ["requestId"] = (string)d["requestId"], ["requestStatus"] = status,
            ["responseData"] = code == 100 && res.Count > 0 ? res : null });
        if (saved == null) return;
        List<Client> to;
        lock (Clients) to = Clients.Where(x => (x.Subs & Outputs) != 0).ToList();
        foreach (var x in to)
            try { await x.Send(5, new JsonObject { ["eventType"] = "ReplayBufferSaved", ["eventIntent"] = Outputs, ["eventData"] = new JsonObject { ["savedReplayPath"] = saved } }); }
            catch { }
    }
}
