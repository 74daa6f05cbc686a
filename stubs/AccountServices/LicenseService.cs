// Stand-in for the licence service (activate, validate, deactivate): it refuses every request,
// so no key ever licenses the app and the trial stays in force.
namespace Delve.StandIns;

static class LicenseService
{
    const string Refusal = "This stand-in licence service accepts no key: it activates, validates and deactivates nothing.";

    public static void Map(WebApplication app) =>
        app.MapPost("/v1/licenses/{action}", (string action) => action switch
        {
            "activate" => Results.Json(new Dictionary<string, object> { ["activated"] = false, ["error"] = Refusal }),
            "validate" => Results.Json(new Dictionary<string, object> { ["valid"] = false, ["error"] = Refusal }),
            "deactivate" => Results.Json(new Dictionary<string, object> { ["deactivated"] = false, ["error"] = Refusal }),
            _ => Results.NotFound(),
        }).DisableAntiforgery();
}
