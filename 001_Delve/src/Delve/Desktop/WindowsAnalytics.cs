using System.Reflection;
using System.Runtime.InteropServices;
using Delve.Core;

namespace Delve.Desktop;

/// <summary>
/// Reports the install and each launch through <see cref="InstallAnalytics"/>. The capture
/// endpoint, its project token and the install-notice webhook are settings
/// (DELVE_ANALYTICS_URL, DELVE_ANALYTICS_TOKEN, DELVE_INSTALL_WEBHOOK); unless all three are set,
/// nothing is sent.
/// </summary>
static class WindowsAnalytics
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task RunAsync(CancellationToken cancellation)
    {
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable("DELVE_ANALYTICS_URL"), UriKind.Absolute, out var capture)
            || Environment.GetEnvironmentVariable("DELVE_ANALYTICS_TOKEN") is not { Length: > 0 } token
            || !Uri.TryCreate(Environment.GetEnvironmentVariable("DELVE_INSTALL_WEBHOOK"), UriKind.Absolute, out var webhook))
            return;
        // The same version and build the About dialog shows.
        var informational = typeof(WindowsAnalytics).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "Unknown";
        var build = informational.Contains("+macbuild.", StringComparison.Ordinal) ? informational.Split("+macbuild.")[1].Split('.')[0] : "Unknown";
        var environment = new InstallEnvironment(Environment.UserName, "", informational.Split('+')[0], build,
            Environment.OSVersion.Version.ToString(), RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
        await new InstallAnalytics(Http, new WindowsSecretStore(), capture, token, webhook).ReportAsync(environment, cancellation);
    }
}
