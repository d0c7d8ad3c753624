// Stand-in for the update server, for tests and tries only. It answers Updater's
// GET /ota/software/client.php over HTTPS on port 443: output=changelog with its release list as a
// JSON array of {"v": <int>, "t": "<text>"}, output=update with a zip of the files in release/
// beside this program, its name quoted in Content-Disposition. POST /sim/Releases replaces the
// release list.
// Arguments: cert.pem key.pem
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
var releases = new JsonArray(new JsonObject { ["v"] = 1, ["t"] = "First release" }, new JsonObject { ["v"] = 2, ["t"] = "Queue status in the notification center" });

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenAnyIP(443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/ota/software/client.php", (string output, HttpContext context) =>
{
    lock (releases)
    {
        if (output == "changelog") return Results.Text(releases.ToJsonString(), "application/json");
        if (output != "update") return Results.BadRequest();
        var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, "release"), zip);
        int latest = releases.Max(x => (int)x!["v"]!);
        context.Response.Headers.ContentDisposition = $"attachment; filename=\"client-{latest}.zip\"";
        return Results.File(zip.ToArray(), "application/zip");
    }
});

app.MapPost("/sim/Releases", async (HttpRequest request) =>
{
    var list = (await JsonNode.ParseAsync(request.Body))!.AsArray();
    lock (releases)
    {
        releases.Clear();
        foreach (var release in list.ToList())
        {
            list.Remove(release);
            releases.Add(release);
        }
    }
    return Results.Ok();
});

app.Run();
