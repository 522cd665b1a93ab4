// Stand-in for the back end's HTTP peers, plain HTTP on 127.0.0.1, port from the first argument:
// the Web Portal Client that 009 (WpApi.WebApiClient) posts to. Usage: PortalPeers <port>
// Routes are one table keyed "METHOD path"; each handler gets the request body and returns a
// status code and a reply that is sent as JSON.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = int.Parse(args[0]);
string version = typeof(Reply).Assembly.GetName().Version!.ToString(3);

var routes = new Dictionary<string, Func<string, Reply>>
{
    // Web Portal Client
    ["POST version"] = _ => new Reply(200, new { routine = "Version", message = $"Port# {port}, Version: {version}, Status: True", success = true }),
    ["POST patient/refresh"] = PatientRefresh,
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
        reply = routes.TryGetValue(key, out var route) ? route(body) : Problem(404, "Not Found", $"No route {key}");
    }
    catch (JsonException ex)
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

static Reply Problem(int status, string title, string detail) => new(status, new { title, detail });

record Reply(int Status, object Body);
