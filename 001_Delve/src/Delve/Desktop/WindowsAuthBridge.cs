/*
 * Lets a browser sign-in return to the app: RegisterProtocol registers the delve URL scheme for
 * the current user, so opening such a link launches this executable with --callback and the URL.
 * ForwardAsync writes a callback string into a named pipe whose name includes the current user's
 * SID, and ReceiveAsync waits on that pipe and returns the text. VerifyWindowsPrimitivesAsync
 * round-trips a secret through WindowsSecretStore and a message through a uniquely named pipe, and
 * Open hands a URI to the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MicrosoftWin = Microsoft.Win32;

namespace Delve.Desktop;

static class WindowsAuthBridge {
    /// <summary>
    /// The SID in the name gives each Windows account its own pipe; on other platforms reading the
    /// name throws.
    /// </summary>
    static string PipeName => OperatingSystem.IsWindows() ? @"Delve.Auth." + WindowsIdentity.GetCurrent().User!.Value : throw new PlatformNotSupportedException("Browser sign-in is available in the Windows build.");
    public static void RegisterProtocol() {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Browser sign-in is available in the Windows build.");
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Application path unavailable.");
        var command = "\"" + executable + "\"";
        // Under the dotnet host the process path is dotnet itself, so the app assembly path is
        // appended for the launched process to run.
        if(Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) command += " \"" + typeof(Program).Assembly.Location + "\"";
        using(var protocol = MicrosoftWin.Registry.CurrentUser.CreateSubKey(@"Software\Classes\delve")) {
            protocol.SetValue("", "URL:Delve"); protocol.SetValue("URL Protocol", "");
            using var open = protocol.CreateSubKey(@"shell\open\command");
            // The shell puts the opened URL in place of %1.
            open.SetValue("", command + " --callback \"%1\"");
        }
    }
    public static Task<string> ReceiveAsync(CancellationToken cancellation) => ReceiveNamedAsync(PipeName, cancellation);
    static async Task<string> ReceiveNamedAsync(string pipeName, CancellationToken cancellation) {
        // A single inbound server instance; CurrentUserOnly admits only clients running as the
        // same user.
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.WaitForConnectionAsync(cancellation);
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        // The buffer holds one char more than the 8192 limit, so filling it entirely marks an
        // oversized message; reading stops once the writer closes and ReadAsync returns 0.
        var chars = new char[8193]; int count = 0;
        while(count < chars.Length) { int read = await reader.ReadAsync(chars.AsMemory(count), cancellation); if(read == 0) break; count += read; }
        if(count > 8192) throw new InvalidOperationException("Invalid Delve callback.");
        return new string(chars, 0, count);
    }
    public static Task ForwardAsync(string callback) => ForwardNamedAsync(PipeName, callback);
    static async Task ForwardNamedAsync(string pipeName, string callback) {
        // Oversized callbacks are dropped silently, matching the receiver's limit, and connecting
        // plus writing must finish within 5 seconds.
        if(!OperatingSystem.IsWindows() || callback.Length > 8192) return;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(cancellation.Token);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(callback), cancellation.Token);
    }

    public static async Task VerifyWindowsPrimitivesAsync() {
        if(!OperatingSystem.IsWindows()) { Console.WriteLine("Windows DPAPI and browser-return pipe checks require Windows; skipped on this host."); return; }
        var secretStore = new WindowsSecretStore();
        var name = "smoke-" + Guid.NewGuid();
        try {
            secretStore.Write(name, "Delve test secret");
            if(new WindowsSecretStore().Read(name) != "Delve test secret") throw new InvalidOperationException("Windows secret persistence failed.");
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velrivel Studios", "Delve", "Secrets", name + ".dat");
            // Reading the raw file back shows whether it holds the plaintext.
            if(Encoding.UTF8.GetString(File.ReadAllBytes(path)).Contains("Delve test secret", StringComparison.Ordinal)) throw new InvalidOperationException("Secret stored without encryption.");
        }
        finally { secretStore.Write(name, null); }

        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        string testPipe = PipeName + ".test." + Guid.NewGuid();
        // Receiving starts before forwarding so the server pipe exists when the client connects;
        // the 10-second token bounds the wait.
        var receive = ReceiveNamedAsync(testPipe, cancellation.Token);
        await ForwardNamedAsync(testPipe, "delve://auth-callback?code=test");
        if(await receive != "delve://auth-callback?code=test") throw new InvalidOperationException("Windows browser-return transport failed.");
        Console.WriteLine("PASS: Windows DPAPI persistence and current-user callback transport.");
    }
    public static void Open(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
}
