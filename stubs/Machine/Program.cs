// Stand-in for the Solvano cash machine, a device these machines lack; for tests and tries only.
// It answers NetScan's discovery on UDP 50100 and serves, over HTTPS on port 50301, the /api/
// endpoints that SolvanoApi posts to, computing every answer from a small table of denominations
// and the transactions it keeps. A customer putting cash in is a physical act: POST /sim/Insert
// with {"value": cents} stands for it.
// Arguments: model serial vpn username password cert.pem key.pem token-lifetime-seconds
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

string model = args[0], serial = args[1], vpn = args[2], username = args[3], password = args[4];
var certificate = X509Certificate2.CreateFromPemFile(args[5], args[6]);
var tokenLifetime = TimeSpan.FromSeconds(int.Parse(args[7]));

var machine = new Machine();
// token -> (session, expiry); a renewal replaces the token of its session
var tokens = new Dictionary<string, (int Session, DateTime Expires)>();
int sessions = 0;

_ = Task.Run(async () =>
{
    string mac = NetworkInterface.GetAllNetworkInterfaces()
        .First(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .GetPhysicalAddress().ToString();
    using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 50100)) { EnableBroadcast = true };
    while (true)
    {
        var request = await udp.ReceiveAsync();
        if (Encoding.ASCII.GetString(request.Buffer) != "Solvano Payment Service II") continue;
        byte[] answer = Encoding.ASCII.GetBytes($"Solvano#{model}#{serial}#{vpn}#{mac}");
        await udp.SendAsync(answer, answer.Length, request.RemoteEndPoint);
    }
});

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenAnyIP(50301, listen => listen.UseHttps(certificate)));
var app = builder.Build();

IResult Answer(JsonNode? data = null) => Results.Text(new JsonObject { ["code"] = 0, ["data"] = data }.ToJsonString(), "application/json");
IResult Refuse(string message) => Results.Text(new JsonObject { ["code"] = 1, ["message"] = message }.ToJsonString(), "application/json");

async Task<JsonObject> Body(HttpRequest request)
{
    string text = await new StreamReader(request.Body).ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
}

string NewToken(int session)
{
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = (session, DateTime.UtcNow + tokenLifetime);
    return token;
}

// Every call but the login needs a live token; the session it belongs to owns what it starts.
void Api(string path, Func<int, JsonObject, IResult> handler) => app.MapPost("/api/" + path, async (HttpRequest request) =>
{
    var body = await Body(request);
    string token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
    lock (machine)
    {
        if (!tokens.TryGetValue(token, out var entry) || entry.Expires < DateTime.UtcNow) return Results.Unauthorized();
        machine.Advance();
        return handler(entry.Session, body);
    }
});

app.MapPost("/api/user/Login", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (machine)
    {
        if ((string?)body["username"] != username || (string?)body["password"] != password) return Results.Unauthorized();
        return Answer(new JsonObject { ["token"] = NewToken(++sessions) });
    }
});
Api("user/RenewToken", (session, body) =>
{
    foreach (var old in tokens.Where(x => x.Value.Session == session).Select(x => x.Key).ToList()) tokens.Remove(old);
    return Answer(new JsonObject { ["token"] = NewToken(session) });
});

IResult Started(string? refusal) => refusal == null ? Answer() : Refuse(refusal);
Api("transaction/StartPayment", (session, body) => Started(machine.StartPayment(session, (int)body["amount"]!, (bool?)body["queueAllowed"] ?? false)));
Api("transaction/CancelPayment", (session, body) => Started(machine.CancelPayment(session)));
Api("transaction/StartWithdrawal", (session, body) => Started(machine.StartWithdrawal(session, (int)body["amount"]!)));
Api("transaction/StartRefill", (session, body) => Started(machine.Start(session, "refill")));
Api("transaction/StopRefill", (session, body) => Started(machine.StopRefill()));
Api("transaction/StartFloatCoins", (session, body) => Started(machine.Move(session, "float_coins")));
Api("transaction/StartFloatNotes", (session, body) => Started(machine.Move(session, "float_notes")));
Api("transaction/StartEmptyCoins", (session, body) => Started(machine.Move(session, "empty_coins")));
Api("transaction/StartEmptyNotes", (session, body) => Started(machine.Move(session, "empty_notes")));
Api("transaction/StartEmptyCashboxCoins", (session, body) => Started(machine.Move(session, "cashbox_coins")));
Api("transaction/StartEmptyCashboxNotes", (session, body) => Started(machine.Move(session, "cashbox_notes")));
Api("device/ActiveTransaction", (session, body) => Answer(machine.ActiveFor(session)));
Api("device/LastTransaction", (session, body) => Answer(Machine.View(machine.Last, 0)));
Api("device/AllLevels", (session, body) => Answer(new JsonArray(machine.Levels.Select(d => (JsonNode)d.View()).ToArray())));

app.MapPost("/sim/Insert", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (machine)
    {
        machine.Advance();
        string? refusal = machine.Insert((int)body["value"]!);
        return refusal == null ? Results.Ok() : Results.Conflict(refusal);
    }
});

app.Run();

class Denomination(int value, string type, string routing, int level, int floatLevel, int maxLevel)
{
    public int Value = value, Level = level, FloatLevel = floatLevel, MaxLevel = maxLevel;
    public string Type = type, Routing = routing;

    public JsonObject View() => new()
    {
        ["value"] = Value, ["currency"] = "EUR", ["level"] = Level, ["floatLevel"] = FloatLevel,
        ["maxLevel"] = MaxLevel, ["type"] = Type, ["routing"] = Routing
    };
}

class Transaction(int id, int session, string operation, int requested)
{
    public int Id = id, Session = session, Requested = requested, Inserted, Dispensed, NotDispensed;
    public string Operation = operation, Status = "running";
    // Set once the machine has done its part: the operation ends when the cash has come out.
    public DateTime? EndsAt;
}

class Machine
{
    static readonly TimeSpan PayOutTime = TimeSpan.FromMilliseconds(500);

    public readonly List<Denomination> Levels = new();
    public Transaction? Active, Last;
    readonly List<Transaction> queue = new();
    int ids;

    public Machine()
    {
        foreach (int value in new[] { 10, 20, 50, 100, 200 })
        {
            Levels.Add(new Denomination(value, "coin", "recycle", 30, 20, 100));
            Levels.Add(new Denomination(value, "coin", "cashbox", 0, 0, 500));
        }
        foreach (int value in new[] { 500, 1000, 2000 })
        {
            Levels.Add(new Denomination(value, "note", "recycle", 10, 5, 30));
            Levels.Add(new Denomination(value, "note", "cashbox", 0, 0, 300));
        }
    }

    public static JsonObject View(Transaction? t, int queuePosition) => new()
    {
        ["id"] = t?.Id ?? 0, ["operation"] = t?.Operation ?? "idle", ["requested"] = t?.Requested ?? 0,
        ["inserted"] = t?.Inserted ?? 0, ["dispensed"] = t?.Dispensed ?? 0, ["notDispensed"] = t?.NotDispensed ?? 0,
        ["currency"] = "EUR", ["queuePosition"] = queuePosition, ["status"] = t?.Status ?? "idle"
    };

    public JsonObject ActiveFor(int session)
    {
        int waiting = queue.FindIndex(t => t.Session == session);
        return waiting >= 0 ? View(queue[waiting], waiting + 1) : View(Active, 0);
    }

    // Ends the active operation once its pay-out time has passed; the next queued payment follows.
    public void Advance()
    {
        if (Active?.EndsAt > DateTime.UtcNow || Active?.EndsAt == null) return;
        Last = Active;
        Active = null;
        if (queue.Count == 0) return;
        Active = queue[0];
        queue.RemoveAt(0);
    }

    public string? Start(int session, string operation, int requested = 0)
    {
        if (Active != null) return "Another operation is active: " + Active.Operation;
        Active = new Transaction(++ids, session, operation, requested);
        return null;
    }

    public string? StartPayment(int session, int amount, bool queueAllowed)
    {
        if (amount <= 0) return "Invalid amount";
        if (Active?.Operation == "payment" && queueAllowed && queue.All(t => t.Session != session) && Active.Session != session)
        {
            queue.Add(new Transaction(++ids, session, "payment", amount));
            return null;
        }
        return Start(session, "payment", amount);
    }

    public string? StartWithdrawal(int session, int amount)
    {
        if (amount <= 0) return "Invalid amount";
        string? refusal = Start(session, "withdrawal", amount);
        if (refusal == null) PayOut(Active!, amount);
        return refusal;
    }

    public string? CancelPayment(int session)
    {
        int waiting = queue.FindIndex(t => t.Session == session);
        if (waiting >= 0)
        {
            queue.RemoveAt(waiting);
            return null;
        }
        if (Active?.Operation != "payment" || Active.Status != "running") return "No payment to cancel";
        Active.Status = "cancelling";
        PayOut(Active, Active.Inserted);
        return null;
    }

    public string? StopRefill()
    {
        if (Active?.Operation != "refill" || Active.EndsAt != null) return "No refill active";
        Active.EndsAt = DateTime.UtcNow;
        return null;
    }

    public string? Insert(int value)
    {
        var t = Active;
        if (t == null || t.EndsAt != null || t.Status != "running" || (t.Operation != "payment" && t.Operation != "refill")) return "Not accepting cash";
        var recycler = Levels.FirstOrDefault(d => d.Value == value && d.Routing == "recycle");
        if (recycler == null) return "Unknown denomination";
        if (recycler.Level < recycler.MaxLevel) recycler.Level++;
        else Levels.First(d => d.Value == value && d.Routing == "cashbox").Level++;
        t.Inserted += value;
        if (t.Operation == "payment" && t.Inserted >= t.Requested) PayOut(t, t.Inserted - t.Requested);
        return null;
    }

    // Float moves what the recycler holds above its float level to the cashbox, empty moves all
    // of it, and the cashbox operations take the cashbox out; the amount counts as dispensed.
    public string? Move(int session, string operation)
    {
        string? refusal = Start(session, operation);
        if (refusal != null) return refusal;
        string type = operation.EndsWith("coins") ? "coin" : "note";
        foreach (var d in Levels.Where(d => d.Type == type))
        {
            int pieces = operation.StartsWith("cashbox") ? (d.Routing == "cashbox" ? d.Level : 0)
                : d.Routing != "recycle" ? 0
                : operation.StartsWith("float") ? Math.Max(0, d.Level - d.FloatLevel) : d.Level;
            d.Level -= pieces;
            if (!operation.StartsWith("cashbox")) Levels.First(x => x.Value == d.Value && x.Routing == "cashbox").Level += pieces;
            Active!.Dispensed += pieces * d.Value;
        }
        Active!.EndsAt = DateTime.UtcNow + PayOutTime;
        return null;
    }

    // Pays the amount from the recycler, largest pieces first; what it cannot pay is not dispensed.
    void PayOut(Transaction t, int amount)
    {
        int left = amount;
        foreach (var d in Levels.Where(d => d.Routing == "recycle").OrderByDescending(d => d.Value))
        {
            int pieces = Math.Min(d.Level, left / d.Value);
            d.Level -= pieces;
            left -= pieces * d.Value;
        }
        t.Dispensed = amount - left;
        t.NotDispensed = left;
        t.EndsAt = DateTime.UtcNow + PayOutTime;
    }
}
