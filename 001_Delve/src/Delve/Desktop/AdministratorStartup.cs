/*
 * Decides at startup whether to relaunch the app elevated through the shell's "runas" verb or to
 * keep running in the current process. The public overload reads the real platform, role,
 * executable and start method, then passes them to a testable overload. That overload strips a
 * marker argument, skips elevation for non-Windows, administrator, test, benchmark and callback
 * launches, and never relaunches a process that already carries the marker. Otherwise it builds
 * the elevated start info and reports success or a non-administrator fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace Delve.Desktop;

internal static class AdministratorStartup
{
    private const string Attempted = "--admin-launch-attempted";

    /// <summary>
    /// Relaunched tells the caller to exit; NonAdminFallback marks a declined or failed elevation;
    /// Arguments never include the marker.
    /// </summary>
    internal sealed record Result(bool Relaunched, bool NonAdminFallback, string[] Arguments);

    internal static Result Launch(string[] args)
    {
        var isAdmin = false;
        if (OperatingSystem.IsWindows())
        {
            using var identity = WindowsIdentity.GetCurrent();
            isAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        return Launch(args, OperatingSystem.IsWindows(), isAdmin, Environment.ProcessPath, typeof(Program).Assembly.Location,
            start =>
            {
                using var process = Process.Start(start);
                // A null process counts as a failed launch, which leads to the fallback.
                return process is not null;
            });
    }

    internal static Result Launch(string[] args, bool windows, bool administrator, string executable,
        string assembly, Func<ProcessStartInfo, bool> launch)
    {
        // The marker is recognised only as the first argument, so the same text inside a later
        // argument is forwarded unchanged.
        var attempted = args.Length > 0 && args[0] == Attempted;
        if (attempted)
            args = args[1..];
        var preserved = args.Contains("--smoke-test") || args.Contains("--native-ui-smoke") ||
            (args.Length > 0 && args[0] == "--benchmark-drive-ui");
        var callback = args.Length > 0 && args[0] == "--callback";
        if (!windows || administrator || preserved || callback)
            return new Result(false, false, args);
        // An unelevated child that already tried once falls back instead of prompting again, which
        // prevents a relaunch loop.
        if (attempted)
            return new Result(false, true, args);
        try
        {
            var start = new ProcessStartInfo(executable ?? throw new IOException("Application path unavailable."))
            {
                UseShellExecute = true, Verb = "runas"
            };
            // Under the dotnet host the assembly path must come first so the host knows what to
            // run.
            if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                start.ArgumentList.Add(assembly);
            // The marker goes before the forwarded arguments so the child finds it at index zero.
            start.ArgumentList.Add(Attempted);
            foreach (var argument in args)
                start.ArgumentList.Add(argument);
            if (launch(start))
                return new Result(true, false, args);
        }
        catch (Exception failure) when (failure is System.ComponentModel.Win32Exception or IOException or
            UnauthorizedAccessException or InvalidOperationException or NotSupportedException or System.Security.SecurityException)
        {
        }
        return new Result(false, true, args);
    }
}
