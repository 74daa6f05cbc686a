/*
 * Reports install and launch analytics. The first call creates an installation record and persists
 * it in the secret store. The install event and the webhook notification are each flagged as sent
 * only after a success response, so a failed send is retried on a later call. A launch event is
 * sent at most once per instance. Every ReportAsync call runs under one semaphore, so concurrent
 * calls cannot both create an installation or both send the same event.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Delve.Core;

public sealed class InstallAnalytics
{
    private readonly HttpClient http;
    private readonly ISecretStore store;
    private readonly Uri capture;
    private readonly string token;
    private readonly Uri webhook;
    /// <summary>
    /// A single slot makes each ReportAsync read, create and write the stored records and flags one
    /// call at a time.
    /// </summary>
    readonly SemaphoreSlim gate=new(1,1);
    /// <summary>
    /// Fixed for the instance, so every retry of the launch event carries the same uuid and
    /// timestamp.
    /// </summary>
    readonly string launchEvent=Guid.NewGuid().ToString();
    readonly DateTimeOffset launchTime=DateTimeOffset.UtcNow;
    /// <summary>
    /// Becomes true only after a successful send, so a failed launch event is retried on the next
    /// call.
    /// </summary>
    bool launchSent;
    public InstallAnalytics(HttpClient http,ISecretStore store,Uri captureEndpoint,string projectToken,Uri webhook){this.http=http;this.store=store;this.capture=captureEndpoint;this.token=projectToken;this.webhook=webhook;}

    //Sends one stable PostHog launch event per run and a stable install event after the local random Installation ID is persisted. Discord receives the plain install notification.
    public async Task ReportAsync(InstallEnvironment environment,CancellationToken cancellation=default)
    {
        // If cancellation fires while waiting, WaitAsync throws before the try, so Release never
        // runs for a slot that was not taken.
        await gate.WaitAsync(cancellation);
        try
        {
            var stored=store.Read("analytics-install");
            var install=stored==null?null:JsonSerializer.Deserialize<Installation>(stored);
            // The record keeps this call's launchTime and environment, and later runs reuse it. Id
            // becomes distinct_id, and EventId stays fixed as the install event's uuid across
            // retries.
            if(install==null){install=new(Guid.NewGuid().ToString(),Guid.NewGuid().ToString(),launchTime,environment);store.Write("analytics-install",JsonSerializer.Serialize(install));}
            // Any stored value other than "true", including none, means the event is sent again.
            if(store.Read("analytics-posthog-install-sent")!="true"&&await SendAsync(capture,Capture("app_installed",install.EventId,install.FirstSeen,install,install.Environment),cancellation))store.Write("analytics-posthog-install-sent","true");
            if(store.Read("analytics-discord-install-sent")!="true"&&await SendAsync(webhook,Discord(install),cancellation))store.Write("analytics-discord-install-sent","true");
            // Unlike the install event, this uses the current call's environment.
            if(!launchSent)launchSent=await SendAsync(capture,Capture("app_launched",launchEvent,launchTime,install,environment),cancellation);
        }
        finally{gate.Release();}
    }

    //Collects the installation and environment properties attached to each event.
    static Dictionary<string,object?> Properties(Installation install,InstallEnvironment environment)=>new(){["app"]="delve",["platform"]="windows",["$os"]="Windows",["app_version"]=environment.Version,["app_build"]=environment.Build,["$name"]=string.IsNullOrWhiteSpace(environment.FullName)?environment.Username:environment.FullName,["windows_username"]=environment.Username,["windows_full_name"]=environment.FullName,["os_version"]=environment.OsVersion,["architecture"]=environment.Architecture,["install_id"]=install.Id,["first_seen_at"]=install.FirstSeen.ToString("O")};

    //Builds a PostHog Capture payload with person properties and first-seen metadata.
    object Capture(string eventName,string eventId,DateTimeOffset timestamp,Installation install,InstallEnvironment environment)
    {
        var properties=Properties(install,environment);
        properties["distinct_id"]=install.Id;
        properties["$process_person_profile"]=true;
        // A second Properties call gives $set its own dictionary rather than the one that now also
        // holds distinct_id and $set.
        properties["$set"]=Properties(install,environment);
        // These values come from the stored record, so after an upgrade initial_app_version still
        // shows the first run's version.
        properties["$set_once"]=new Dictionary<string,object?>{["first_seen_at"]=install.FirstSeen.ToString("O"),["initial_app_version"]=install.Environment.Version};
        return new{api_key=this.token,@event=eventName,uuid=eventId,timestamp=timestamp.ToString("O"),properties};
    }

    //Builds the friendly install notification.
    static object Discord(Installation install)=>new{content=$"🌳 New Delve user: **{(string.IsNullOrWhiteSpace(install.Environment.FullName)?install.Environment.Username:install.Environment.FullName)}** (`{install.Environment.Username}`) — v{install.Environment.Version} ({install.Environment.Build}) on Windows {install.Environment.OsVersion}",allowed_mentions=new{parse=Array.Empty<string>()}};

    //Treats analytics delivery as best-effort and never interferes with user actions.
    async Task<bool> SendAsync(Uri endpoint,object payload,CancellationToken cancellation)
    {
        // A non-success status returns false without throwing. Cancellation during the post also
        // yields false, and exception types not listed propagate to the caller.
        try{using var response=await http.PostAsJsonAsync(endpoint,payload,cancellation);return response.IsSuccessStatusCode;}
        catch(Exception ex)when(ex is HttpRequestException or OperationCanceledException or IOException){return false;}
    }

    //Identifies an installation together with the environment it was first seen in.
    sealed record Installation(string Id,string EventId,DateTimeOffset FirstSeen,InstallEnvironment Environment);
}
