// Stand-in for the analytics capture endpoint and the install-notice webhook that the desktop app
// reports its install and launches to: it keeps each JSON body posted to /analytics/{name} (e.g.
// /analytics/capture, /analytics/webhook), prints it, and lists what it got at
// GET /analytics/received. Nothing is passed on.
using System.Text.Json.Nodes;

namespace Delve.StandIns;

sealed class AnalyticsReceiver
{
    readonly JsonArray received = [];

    public void Map(WebApplication app)
    {
        app.MapPost("/analytics/{name}", async (string name, HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            Console.WriteLine($"Analytics {name}: {body?.ToJsonString()}");
            lock (received) received.Add(new JsonObject { ["to"] = name, ["body"] = body });
            return Results.Ok();
        }).DisableAntiforgery();
        app.MapGet("/analytics/received", () => { lock (received) return Results.Content(received.ToJsonString(), "application/json"); });
    }
}
