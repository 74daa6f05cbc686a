/*
 * Keeps named secret strings for the current user: on Windows each is a DPAPI-encrypted file in a
 * per-user application-data folder, and elsewhere, or when memory-only, a dictionary that lives as
 * long as the instance. MachineId builds on Read and Write to return a stable identifier.
 */
using Delve.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using MicrosoftWin = Microsoft.Win32;

namespace Delve.Desktop;

sealed class WindowsSecretStore : ISecretStore {
    bool memoryOnly;
    readonly Dictionary<string, string> memory;
    readonly string folder;
    public WindowsSecretStore(bool memoryOnly = false) {
        this.memoryOnly = memoryOnly;
        memory = new();
        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velrivel Studios", "Delve", "Secrets");
    }
    public string? Read(string name) {
        if(memoryOnly || !OperatingSystem.IsWindows()) return memory.GetValueOrDefault(name);
        try {
            var path = Path.Combine(folder, name + ".dat");
            // A missing file, an unreadable one, or one that fails to decrypt all give null.
            return File.Exists(path) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) : null;
        } catch(Exception exception) when(exception is IOException or CryptographicException or UnauthorizedAccessException) { return null; }
    }
    public void Write(string name, string? value) {
        if(memoryOnly || !OperatingSystem.IsWindows()) { if(value == null) memory.Remove(name); else memory[name] = value; return; }
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name + ".dat");
        // A null value deletes the stored secret.
        if(value == null) { File.Delete(path); return; }
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        var temporaryPath = path + "." + Guid.NewGuid() + ".tmp";
        // Writing a temp file and moving it over the target replaces the secret in one step; the
        // finally removes the temp file if the move did not happen.
        try { File.WriteAllBytes(temporaryPath, bytes); File.Move(temporaryPath, path, true); }
        finally { if(File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }
    public string MachineId() {
        if(OperatingSystem.IsWindows()) {
            try {
                using var key = MicrosoftWin.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // Parsing and reformatting normalizes the registry GUID; an absent or non-GUID
                // value falls through.
                if(Guid.TryParse(key?.GetValue("MachineGuid") as string, out var guid)) return guid.ToString();
            } catch(Exception exception) when(exception is UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        // Without a usable registry GUID, a random one is generated once and stored as the
        // "machine" secret, so later calls return the same value.
        var fallback = Read("machine");
        if(fallback != null) return fallback;
        var generated = Guid.NewGuid().ToString();
        Write("machine", generated);
        return generated;
    }
}
