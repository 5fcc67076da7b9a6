// Stand-in for the GTS main server and the update server, which can't be had here.
// /satInfo: a SignalR hub whose GetSatellitesInfo answers ReceiveSatellitesInfo with a JSON array of
// JSON-encoded satellites, read on each call from the file given by --satellites (else
// satellites.json beside the program). Connections without the shared API key are refused.
// GET /FlexNetWatcherUpdate.php: the newest version given by --version (major.minor.build.revision).
using System.Text.Json;
using System.Text.Json.Nodes;
using FlexNetWatcher;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();

string version = app.Configuration["version"] ?? "1.0.0.0";

app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/satInfo") &&
        context.Request.Headers[GTSecurityConsts.ApiKeyHeaderName] != GTSecurityConsts.SignalRApiKey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next(context);
});

app.MapHub<SatInfoHub>("/satInfo");
app.MapGet("/FlexNetWatcherUpdate.php", () => version);
app.Run();

class SatInfoHub(IConfiguration configuration) : Hub
{
    public Task GetSatellitesInfo()
    {
        string path = configuration["satellites"] ?? Path.Combine(AppContext.BaseDirectory, "satellites.json");
        var items = JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(s => s!.ToJsonString());
        return Clients.Caller.SendAsync("ReceiveSatellitesInfo", JsonSerializer.Serialize(items));
    }
}
