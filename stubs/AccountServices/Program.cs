// Stand-in: starts the sign-in backend, licence service and analytics receiver stand-ins on one local web server,
// e.g. `dotnet run --project stubs/AccountServices -- --urls http://127.0.0.1:5071` (README).
using System.Text.Json;

namespace Delve.StandIns;

public static class AccountServices
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The web application with both stand-ins mapped; the caller starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        new SignInBackend().Map(app);
        LicenseService.Map(app);
        new AnalyticsReceiver().Map(app);
        return app;
    }
}
