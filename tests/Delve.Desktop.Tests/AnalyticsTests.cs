using System.Net;
using System.Text.Json.Nodes;
using Delve.Core;

namespace Delve.Desktop.Tests;

/// <summary>The install and launch reports the start sends, and the rules for resending them.</summary>
public sealed class AnalyticsTests
{
    /// <summary>
    /// These environment variables belong to the whole process, so the test clears each one before
    /// and after. A value left over could leak into the unset case or into other tests.
    /// </summary>
    static readonly string[] Settings = ["DELVE_ANALYTICS_URL", "DELVE_ANALYTICS_TOKEN", "DELVE_INSTALL_WEBHOOK"];

    [Fact]
    public async Task TheStartReportsInstallAndLaunchToTheSetReceiverAndNothingWhenUnset()
    {
        var (app, address) = await StandInServices.Start();
        // The trailing slash makes later relative Uris resolve under it: "received" becomes
        // analytics/received instead of replacing the last segment.
        var receiver = new Uri(address, "analytics/");
        using var http = new HttpClient();
        try
        {
            foreach (var setting in Settings) Environment.SetEnvironmentVariable(setting, null);
            await WindowsAnalytics.RunAsync(default);
            // With no URL set nothing reaches the receiver, which then reports its log as an empty
            // JSON array.
            Assert.Equal("[]", await http.GetStringAsync(new Uri(receiver, "received")));

            Environment.SetEnvironmentVariable("DELVE_ANALYTICS_URL", new Uri(receiver, "capture").AbsoluteUri);
            Environment.SetEnvironmentVariable("DELVE_ANALYTICS_TOKEN", "project-token");
            Environment.SetEnvironmentVariable("DELVE_INSTALL_WEBHOOK", new Uri(receiver, "webhook").AbsoluteUri);
            await WindowsAnalytics.RunAsync(default);
            var received = JsonNode.Parse(await http.GetStringAsync(new Uri(receiver, "received")))!.AsArray();

            // Each post is shown as its destination and its event. The webhook body has no event
            // field, so its entry ends in a bare space.
            Assert.Equal(["capture app_installed", "webhook ", "capture app_launched"],
                received.Select(item => $"{item!["to"]} {item["body"]!["event"]}"));
            var captures = received.Where(item => (string?)item!["to"] == "capture").Select(item => item!["body"]!).ToArray();
            Assert.All(captures, body => Assert.Equal("project-token", (string?)body["api_key"]));
            // Distinct collapsing to one value shows that the install and launch captures share
            // one install_id.
            Assert.Single(captures.Select(body => (string?)body["properties"]!["install_id"]).Distinct());
            // The webhook text opens with the greeting and the current account's user name in bold
            // markdown.
            Assert.StartsWith("🌳 New Delve user: **" + Environment.UserName + "**", (string?)received[1]!["body"]!["content"]);
        }
        finally
        {
            foreach (var setting in Settings) Environment.SetEnvironmentVariable(setting, null);
            await app.StopAsync();
        }
    }

    // Answers every post with the status it is set to, and keeps what it got.
    sealed class Receiver : HttpMessageHandler
    {
        /// <summary>
        /// Starts at 503 so the first report fails. SendAsync reads the field on every request, so
        /// switching it to OK takes effect on the next post.
        /// </summary>
        public HttpStatusCode Status = HttpStatusCode.ServiceUnavailable;
        public readonly List<JsonNode> Got = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // The body is parsed before the status is returned, so failed posts are kept in Got as
            // well.
            Got.Add(JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellation))!);
            return new HttpResponseMessage(Status);
        }
    }

    [Fact]
    public async Task AFailedReportIsResentWithTheSameEventsAndASentOneIsNotRepeated()
    {
        var receiver = new Receiver();
        // Both starts share this store, so the second start sees what the first one saved.
        var store = new WindowsSecretStore(true);
        var environment = new InstallEnvironment("alex", "Alex Morgan", "1.2.0", "7", "10.0.22631", "x64");
        // Each call builds a fresh InstallAnalytics over the same receiver and store, standing in
        // for a new app start.
        InstallAnalytics Start() => new(new HttpClient(receiver), store, new("https://capture.test/"), "token", new("https://hook.test/"));
        string? Event(JsonNode body) => (string?)body["event"] ?? "webhook";

        var first = Start();
        await first.ReportAsync(environment);
        var failed = receiver.Got.ToArray();
        receiver.Status = HttpStatusCode.OK;
        // The second call resends the held install, webhook and launch. The third call sends
        // nothing, since the expected sequence has no posts for it.
        await first.ReportAsync(environment);
        await first.ReportAsync(environment);
        // The next start reports its launch only, keeping the version first seen.
        await Start().ReportAsync(environment with { Version = "1.3.0" });

        // Trace: three failed posts, the same three resent, then one launch from the second start,
        // for seven in all.
        Assert.Equal(["app_installed", "webhook", "app_launched", "app_installed", "webhook", "app_launched", "app_launched"], receiver.Got.Select(Event));
        // The resent bodies match the failed ones exactly, uuid included.
        Assert.Equal(failed.Select(body => body.ToJsonString()), receiver.Got.Skip(3).Take(3).Select(body => body.ToJsonString()));
        var later = receiver.Got[^1];
        Assert.NotEqual((string?)failed[2]["uuid"], (string?)later["uuid"]);
        // app_version follows the running 1.3.0, while $set_once keeps the 1.2.0 first reported.
        Assert.Equal(("1.3.0", "1.2.0"), ((string?)later["properties"]!["app_version"], (string?)later["properties"]!["$set_once"]!["initial_app_version"]));
        // The webhook text combines the display name, account, version, build and OS version from
        // the environment.
        Assert.Equal("🌳 New Delve user: **Alex Morgan** (`alex`) — v1.2.0 (7) on Windows 10.0.22631", (string?)failed[1]["content"]);
    }
}
