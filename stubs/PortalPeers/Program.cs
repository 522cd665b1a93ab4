// Stand-in for the back end's HTTP peers, plain HTTP on 127.0.0.1, port from the first argument:
// the Web Portal Client that 009 (WpApi.WebApiClient) and 008 (ApiService.IsServerOnLine/PostMessage)
// post to, and under api/lorvolix/ the LORVOLIX API that 008's LorvolixHttpClient posts to (each
// POST needs the X-LORVOLIX-TOKEN header). Usage: PortalPeers <port>
// Routes are one table keyed "METHOD path"; each handler gets the request body and returns a
// status code and a reply that is sent as JSON. State is kept in memory.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = int.Parse(args[0]);
string version = typeof(Reply).Assembly.GetName().Version!.ToString(3);
var received = new List<(string Route, string Body)>();
var containers = new Dictionary<string, JsonArray>();

var routes = new Dictionary<string, Func<string, Reply>>
{
    // Web Portal Client
    ["POST version"] = _ => new Reply(200, new { routine = "Version", message = $"Port# {port}, Version: {version}, Status: True", success = true }),
    ["POST patient/refresh"] = PatientRefresh,
    // LORVOLIX API: notifications are recorded; containers are kept per sample_rn (UpdateContainer's shape)
    ["POST api/lorvolix/patients/create"] = b => Record("patients/create", b),
    ["POST api/lorvolix/patients/update"] = b => Record("patients/update", b),
    ["POST api/lorvolix/patients/order/cancel"] = b => Record("patients/order/cancel", b),
    ["POST api/lorvolix/insurance/create"] = b => Record("insurance/create", b),
    ["POST api/lorvolix/sample/apquery"] = b => Record("sample/apquery", b),
    ["POST api/lorvolix/sample/containers/update"] = UpdateContainers,
    ["POST api/lorvolix/sample/containers/list"] = b => new Reply(200, new JsonObject { ["sample_rn"] = SampleRn(b), ["containers"] = Containers(SampleRn(b)) }),
    ["POST api/lorvolix/sample/labels/list"] = Labels,
    // the stand-in's own: what the notification routes recorded, in order
    ["GET api/lorvolix/received"] = _ => new Reply(200, Locked(() => received.Select(r => new { route = r.Route, body = r.Body }).ToArray())),
};

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"PortalPeers listening on 127.0.0.1:{port}");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

async Task Handle(HttpListenerContext ctx)
{
    string body;
    using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await sr.ReadToEndAsync();
    string key = ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath.Trim('/');
    Reply reply;
    try
    {
        if (key.StartsWith("POST api/lorvolix/") && string.IsNullOrEmpty(ctx.Request.Headers["X-LORVOLIX-TOKEN"]))
            reply = Problem(401, "Unauthorized", "X-LORVOLIX-TOKEN header is missing");
        else
            reply = routes.TryGetValue(key, out var route) ? route(body) : Problem(404, "Not Found", $"No route {key}");
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
    {
        reply = Problem(400, "Bad Request", ex.Message);
    }
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reply.Body);
    ctx.Response.StatusCode = reply.Status;
    ctx.Response.ContentType = "application/json";
    ctx.Response.ContentLength64 = bytes.Length;
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();
}

// PatientResults: command 1 (WebPortalCommand.PatientResults) and a patientId.
Reply PatientRefresh(string body)
{
    var json = JsonNode.Parse(body) as JsonObject;
    if (json?["command"] is not JsonValue cmd || !cmd.TryGetValue(out int command) || command != 1)
        return Problem(422, "Failed", "command must be 1 (PatientResults)");
    if (json["patientId"] is not JsonValue pid || !pid.TryGetValue(out string? patientId) || string.IsNullOrWhiteSpace(patientId))
        return Problem(422, "Failed", "patientId is missing");
    return new Reply(200, new { routine = "PatientResults", message = $"Patient {patientId} refreshed", success = true });
}

T Locked<T>(Func<T> f) { lock (received) return f(); }

Reply Record(string route, string body)
{
    Locked(() => { received.Add((route, body)); return 0; });
    return new Reply(200, new { });
}

// { sample_rn, containers: [{ collected_by, tests: [{ test_code, auto_receive }] }] }: replaces the sample's containers.
Reply UpdateContainers(string body)
{
    string rn = SampleRn(body);
    if (JsonNode.Parse(body)!["containers"] is not JsonArray list) return Problem(422, "Failed", "containers is missing");
    Locked(() => containers[rn] = (JsonArray)list.DeepClone());
    return new Reply(200, new { sample_rn = rn, count = list.Count });
}

JsonArray Containers(string rn) => Locked(() => containers.TryGetValue(rn, out var c) ? (JsonArray)c.DeepClone() : new JsonArray());

// One label per stored container of the sample: its barcode (sample_rn-n), number and test codes.
Reply Labels(string body)
{
    string rn = SampleRn(body);
    var labels = Containers(rn).Select((c, i) => new
    {
        barcode = $"{rn}-{i + 1}", sample_rn = rn, container = i + 1, collected_by = (string?)c?["collected_by"],
        tests = (c?["tests"] as JsonArray ?? new JsonArray()).Select(t => (string?)t?["test_code"]).ToArray()
    });
    return new Reply(200, labels.ToArray());
}

static string SampleRn(string body) =>
    (JsonNode.Parse(body) as JsonObject)?["sample_rn"]?.GetValue<string>() is { Length: > 0 } rn ? rn : throw new InvalidOperationException("sample_rn is missing");

static Reply Problem(int status, string title, string detail) => new(status, new { title, detail });

record Reply(int Status, object Body);
