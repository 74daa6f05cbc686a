namespace Delve.Desktop;

/// <summary>
/// The <c>--callback</c> mode's handoff of a <c>delve://</c> return to the running instance: the
/// same transport as <see cref="WindowsAuthBridge.ForwardAsync"/> (the per-user pipe, Windows only).
/// </summary>
static class AuthCallbackServer
{
    /// <summary>True only when the callback reached a listening instance.</summary>
    public static bool SendToExisting(string? callback)
    {
        // ForwardAsync sends nothing off Windows or past the receiver's limit, so those are failures here.
        if (string.IsNullOrEmpty(callback) || !OperatingSystem.IsWindows() || callback.Length > 8192) return false;
        try
        {
            WindowsAuthBridge.ForwardAsync(callback).GetAwaiter().GetResult();
            return true;
        }
        catch (Exception exception) when (exception is OperationCanceledException or TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
