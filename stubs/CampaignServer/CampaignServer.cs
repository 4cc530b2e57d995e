// Stand-in for the campaign server (not the real one, which is outside this repository): written from what
// OpeningCampaignClient sends and reads. Serves http://127.0.0.1:PORT/api/campaign/v1/ on loopback only:
// GET /status, POST /event and GET/POST /claim with the installation's bearer token. It keeps, while it runs,
// each installation's launches, runs (new game or not, stage, tins, play time), its prize place and its claim,
// and gives the ten places to the first runs that finish (stage 10) from a new game with all four tins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

public sealed class CampaignServer : IDisposable
{
    const string Api = "/api/campaign/v1";
    const string PrivacyUrl = "https://campaign.example/privacy";
    const int Slots = 10, LastStage = 10, AllTins = 15, LaunchLimit = 100, RunLimit = 20;

    sealed class Run { public bool fresh; public int stage, mask, seconds; }
    sealed class Installation
    {
        public readonly HashSet<string> launches = new HashSet<string>();
        public readonly Dictionary<string, Run> runs = new Dictionary<string, Run>();
        public string current, placed, name, phone, cdek;
        public int rank;
        public bool claimed;
    }

    readonly Dictionary<string, Installation> installations = new Dictionary<string, Installation>();
    readonly HttpListener listener = new HttpListener();
    Thread serving;
    int places;
    string note;

    public CampaignServer(int port) { listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); }

    static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
        {
            Console.Error.WriteLine("usage: CampaignServer PORT   (serves http://127.0.0.1:PORT/api/campaign/v1)");
            return 2;
        }
        using (var server = new CampaignServer(port))
        {
            server.Start();
            Console.WriteLine("campaign server stand-in on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    }

    // One request at a time, on a thread of its own: the state needs no locks.
    public void Start()
    {
        listener.Start();
        serving = new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { break; }
                Answer(context);
            }
        }) { IsBackground = true, Name = "campaign server stand-in" };
        serving.Start();
    }

    public void Dispose() { if (listener.IsListening) listener.Stop(); listener.Close(); }

    void Answer(HttpListenerContext context)
    {
        int code; Dictionary<string, object> reply; note = "";
        try { (code, reply) = Route(context.Request); }
        catch (Exception) { (code, reply) = (500, Error("server_error")); }
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(reply);
        try
        {
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
        catch (Exception) { }
        Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + note + " " + code + " " + (reply.TryGetValue("error", out var e) ? e : ""));
    }

    (int, Dictionary<string, object>) Route(HttpListenerRequest request)
    {
        string path = request.Url.AbsolutePath, method = request.HttpMethod;
        if (path == Api + "/status" && method == "GET") return (200, Status());
        bool events = path == Api + "/event" && method == "POST", claim = path == Api + "/claim" && (method == "GET" || method == "POST");
        if (!events && !claim) return (404, Error("not_found"));
        Installation who = Who(request.Headers["Authorization"]);
        if (who == null) return (401, Error("unauthorized"));
        if (method == "GET") return (200, State(who));
        JsonElement body;
        try
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            using (var document = JsonDocument.Parse(reader.ReadToEnd()))
                body = document.RootElement.Clone();
            if (body.ValueKind != JsonValueKind.Object) return (400, Error("invalid_request"));
        }
        catch (JsonException) { return (400, Error("invalid_request")); }
        return events ? Event(who, body) : Claim(who, body);
    }

    // The installation is its bearer token (64 lowercase hex); it is kept under the token's SHA-256.
    Installation Who(string authorization)
    {
        const string Bearer = "Bearer ";
        if (authorization == null || !authorization.StartsWith(Bearer, StringComparison.Ordinal)) return null;
        string token = authorization.Substring(Bearer.Length);
        if (!Hex(token, 64)) return null;
        string key = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(token))).ToLowerInvariant();
        if (!installations.TryGetValue(key, out var who)) installations.Add(key, who = new Installation());
        return who;
    }

    (int, Dictionary<string, object>) Event(Installation who, JsonElement body)
    {
        string kind = Text(body, "event"), launch = Text(body, "launch"), run = Text(body, "run");
        note = " " + kind + (kind == "checkpoint" ? " " + Number(body, "stage") : kind == "jar" ? " " + Number(body, "jar") : "");
        if (!Hex(launch, 32)) return (400, Error("invalid_event"));
        if (kind == "launch")
        {
            if (!who.launches.Contains(launch))
            {
                if (who.launches.Count >= LaunchLimit) return (409, Error("launch_limit"));
                who.launches.Add(launch);
            }
            return (200, State(who));
        }
        if (!Hex(run, 32)) return (400, Error("invalid_event"));
        if (kind == "start" || kind == "resume")
        {
            if (who.rank > 0 && run != who.placed) return (409, Error("rank_reserved"));
            if (who.runs.ContainsKey(run))
            {
                if (run != who.current) return (409, Error("retired_run"));
            }
            else
            {
                if (who.runs.Count >= RunLimit) return (409, Error("run_limit"));
                // Only a run that the client starts from a new game can take a place; a resumed one never can.
                who.runs.Add(run, new Run { fresh = kind == "start" });
                who.current = run;
            }
        }
        else if (kind == "checkpoint" || kind == "jar" || kind == "beat")
        {
            if (run != who.current) return (409, Error("unknown_run"));
            Run at = who.runs[run];
            if (kind == "checkpoint")
            {
                // One stage at a time, never skipping one; a repeat after a lost answer changes nothing.
                int stage = Number(body, "stage");
                if (stage < 1 || stage > LastStage || stage > at.stage + 1) return (409, Error("stage_conflict"));
                at.stage = Math.Max(at.stage, stage);
            }
            else if (kind == "jar")
            {
                int tin = Number(body, "jar");
                if (tin < 0 || tin > 3) return (400, Error("invalid_event"));
                at.mask |= 1 << tin;
            }
        }
        else return (400, Error("invalid_event"));
        Run current = who.runs[run];
        current.seconds = Math.Max(current.seconds, Number(body, "play_sec"));
        if (who.rank == 0 && current.fresh && current.stage == LastStage && current.mask == AllTins && places < Slots)
        {
            who.rank = ++places;
            who.placed = run;
        }
        return (200, State(who));
    }

    (int, Dictionary<string, object>) Claim(Installation who, JsonElement body)
    {
        if (who.rank == 0) return (409, Error("rank_required"));
        string name = Text(body, "name").Trim(), phone = Text(body, "phone").Trim(), cdek = Text(body, "cdek").Trim();
        string digits = new string(phone.Where(char.IsDigit).ToArray());
        if (!Flag(body, "adult") || !Flag(body, "consent") || name.Length < 5 || name.Length > 80 ||
            phone.Length < 10 || phone.Length > 28 || digits.Length < 10 || digits.Length > 15 || cdek.Length < 6 || cdek.Length > 200)
            return (400, Error("invalid_claim"));
        if (installations.Values.Any(other => other != who && other.claimed && other.phone == digits))
            return (409, Error("claim_conflict"));
        who.name = name; who.phone = digits; who.cdek = cdek; who.claimed = true;
        return (200, State(who));
    }

    Dictionary<string, object> Status() => new Dictionary<string, object>
    {
        ["open"] = true, ["slots"] = Slots, ["left"] = Slots - places, ["privacy_url"] = PrivacyUrl,
    };

    // The status, the installation's current run, its place and its claim.
    Dictionary<string, object> State(Installation who)
    {
        var reply = Status();
        Run run = who.current == null ? null : who.runs[who.current];
        reply["stage"] = run?.stage ?? 0;
        reply["mask"] = run?.mask ?? 0;
        reply["rank"] = who.rank;
        reply["claimed"] = who.claimed;
        reply["eligible"] = who.rank > 0 || run != null && run.fresh && places < Slots;
        return reply;
    }

    static Dictionary<string, object> Error(string error) => new Dictionary<string, object> { ["error"] = error };

    static string Text(JsonElement body, string name) =>
        body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
    static int Number(JsonElement body, string name) =>
        body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : -1;
    static bool Flag(JsonElement body, string name) =>
        body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    static bool Hex(string s, int length) =>
        s != null && s.Length == length && s.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f');
}
