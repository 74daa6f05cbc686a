/*
 * Runs a self-check of the Windows Recycle Bin service against a throwaway tree under the temp
 * folder. It recycles and restores a file, has permanent deletion refuse a changed source, has
 * undo refuse an occupied original path and then retries it, recycles and restores a nested
 * directory, and deletes items permanently. Each recycle records its receipt in a pending list,
 * and a successful restore removes it, so the finally block can try to bring back anything still
 * in the bin. Cleanup then deletes only files whose bytes match a known payload, and only empty
 * directories with no reparse point on their path. Any failure or cleanup problem is raised as one
 * exception.
 */
using Delve.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Delve.Desktop;

/// <summary>
/// Exercises the real Windows shell boundary with a disposable private tree.
/// It never deletes outside its unique temporary fixture.
/// </summary>
internal static class NativeTrashChecks
{
    /// <summary>
    /// The owner window handle is handed unchanged to WindowsTrashService.
    /// </summary>
    internal static async Task RunAsync(IntPtr ownerWindow = 0)
    {
        // On other platforms the checks return normally instead of throwing, so a caller sees the
        // skip as a pass.
        if (!OperatingSystem.IsWindows())
        {
            Console.WriteLine("Native Recycle Bin checks require Windows; skipped on this host.");
            return;
        }

        // The "N" format gives 32 hex digits without hyphens, so each run gets its own fixture
        // folder and distinct names in the bin.
        var id = Guid.NewGuid().ToString("N");
        var fixture = Path.Combine(Path.GetTempPath(), "delve-native-trash-" + id);
        var roundTrip = Path.Combine(fixture, "delve-" + id + "-roundtrip.bin");
        var collision = Path.Combine(fixture, "delve-" + id + "-collision.bin");
        var directory = Path.Combine(fixture, "delve-" + id + "-directory");
        var nestedDirectory = Path.Combine(directory, "Nested folder");
        var rootFile = Path.Combine(directory, "root.txt");
        var nestedFile = Path.Combine(nestedDirectory, "nested-文書.bin");
        // Byte i is i*37 mod 251; for example, index 7 gives 259 mod 251 = 8. Values stay below
        // 251, so the byte cast never wraps. The reversed copy gives the nested file different
        // contents of the same length.
        var bytes = Enumerable.Range(0, 4096).Select(index => (byte)(index * 37 % 251)).ToArray();
        var nestedBytes = bytes.Reverse().ToArray();
        // The replacement payload differs in length from the 4096-byte payload, so PayloadMatches
        // tells the two apart before reading any bytes.
        var replacement = new byte[] { 68, 101, 108, 118, 101, 32, 99, 111, 108, 108, 105, 115, 105, 111, 110 };
        // Only these three top-level paths may be passed to RecycleFixture. Ordinal comparison
        // means they must match exactly, including case.
        var knownPaths = new HashSet<string>(new[] { roundTrip, collision, directory }, StringComparer.Ordinal);
        // Maps every test-written file to its expected bytes. Cleanup deletes a file only while it
        // still holds exactly these bytes.
        var knownFiles = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            [roundTrip] = bytes,
            [collision] = bytes,
            [rootFile] = bytes,
            [nestedFile] = nestedBytes
        };
        // Holds receipts for fixture objects that are currently in the bin. RecycleFixture adds
        // them, and each step removes its receipt only after a verified restore.
        var pending = new List<TrashReceipt>();
        var problems = new List<string>();
        // Keeps the main sequence's exception so cleanup still runs, and later attaches it as the
        // inner exception.
        Exception? failure = null;
        var service = new WindowsTrashService(ownerWindow);

        Directory.CreateDirectory(fixture);
        try
        {
            File.WriteAllBytes(roundTrip, bytes);

            var receipt = await RecycleFixture(roundTrip);
            await service.RestoreAsync(receipt, default);
            Check(PayloadMatches(roundTrip, bytes), "restoration must preserve original path and all bytes");
            pending.Remove(receipt);

            // The fingerprint is taken before the append, so the file no longer matches it. Only
            // an IOException counts as a refusal; any other exception ends the sequence as a
            // failure.
            var changed = new CleanupItem(roundTrip, bytes.Length, false, CleanupFingerprint.Capture(roundTrip));
            File.AppendAllText(roundTrip, "changed");
            bool changedRefused = false;
            try { await service.DeletePermanentlyAsync(changed, default); }
            catch (IOException) { changedRefused = true; }
            Check(changedRefused && File.Exists(roundTrip), "permanent deletion must reject changed sources");

            // Restoring the original bytes and taking a fresh fingerprint makes this permanent
            // deletion one the service should accept.
            File.WriteAllBytes(roundTrip, bytes);
            await service.DeletePermanentlyAsync(
                new CleanupItem(roundTrip, bytes.Length, false, CleanupFingerprint.Capture(roundTrip)), default);
            Check(!Exists(roundTrip), "explicit permanent deletion must remove the fixture file");

            File.WriteAllBytes(collision, bytes);
            receipt = await RecycleFixture(collision);
            // Writing new content at the original path after recycling creates the collision that
            // the next restore must refuse.
            File.WriteAllBytes(collision, replacement);

            bool refused = false;
            try { await service.RestoreAsync(receipt, default); }
            catch (IOException) { refused = true; }

            Check(refused && PayloadMatches(collision, replacement),
                "undo must refuse an occupied original path without changing its contents");

            File.Delete(collision);
            await service.RestoreAsync(receipt, default);
            Check(PayloadMatches(collision, bytes), "the same receipt must restore successfully after its collision is removed");
            pending.Remove(receipt);

            Directory.CreateDirectory(nestedDirectory);
            File.WriteAllBytes(rootFile, bytes);
            File.WriteAllBytes(nestedFile, nestedBytes);

            receipt = await RecycleFixture(directory);
            Check(!Directory.Exists(nestedDirectory) && !File.Exists(rootFile) && !File.Exists(nestedFile),
                "the whole nested directory must leave its original location");
            await service.RestoreAsync(receipt, default);

            Check(NestedTreeMatches(), "a directory receipt must restore the original directory, exact nested names and every byte");
            pending.Remove(receipt);

            // The size passed is the sum of both files, 4096 + 4096 = 8192, and true marks the
            // item as a directory.
            await service.DeletePermanentlyAsync(new CleanupItem(
                directory, bytes.Length + nestedBytes.Length, true, CleanupFingerprint.Capture(directory)), default);
            Check(!Exists(directory), "explicit permanent deletion must remove the nested fixture directory");
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        finally
        {
            // Iterates over a snapshot because the loop removes receipts from pending.
            foreach (var receipt in pending.ToArray())
            {
                try
                {
                    // If the original path already holds the expected payload, there is nothing
                    // left to restore.
                    if (PayloadIsIntact(receipt.OriginalPath))
                    {
                        pending.Remove(receipt);
                        continue;
                    }

                    // The replacement file was written by this test, so it is deleted to free the
                    // path; otherwise the restore would be refused again.
                    if (receipt.OriginalPath == collision && PayloadMatches(collision, replacement))
                    {
                        File.Delete(collision);
                    }

                    await service.RestoreAsync(receipt, default);
                    Check(PayloadIsIntact(receipt.OriginalPath), "failure recovery did not restore the fixture payload");
                    pending.Remove(receipt);
                }
                catch (Exception ex)
                {
                    // The receipt stays in pending and its bin entry is left alone, so the object
                    // can still be recovered by hand.
                    problems.Add("Fixture receipt was not restored: " + receipt.OriginalPath +
                        ". Keep its Recycle Bin entry for recovery. " + ex.Message);
                }
            }

            // A file is deleted only when it matches its known payload, or, for the collision
            // path, the replacement payload. Anything else is reported and not touched.
            foreach (var (path, payload) in knownFiles)
            {
                try
                {
                    if (PayloadMatches(path, payload) || (path == collision && PayloadMatches(path, replacement)))
                    {
                        File.Delete(path);
                    }
                    else if (File.Exists(path) || Directory.Exists(path))
                    {
                        problems.Add("Unexpected fixture content was left untouched at " + path + ".");
                    }
                }
                catch (Exception ex)
                {
                    problems.Add("Could not remove test-owned fixture " + path + ": " + ex.Message);
                }
            }

            // Innermost first, so each parent is already empty when it is reached.
            // Directory.Delete without recursion only removes empty directories.
            foreach (var directoryToRemove in new[] { nestedDirectory, directory, fixture })
            {
                try
                {
                    if (Directory.Exists(directoryToRemove) && IsWithinSandbox(directoryToRemove))
                    {
                        if (!Directory.EnumerateFileSystemEntries(directoryToRemove).Any())
                        {
                            Directory.Delete(directoryToRemove);
                        }
                        else
                        {
                            problems.Add("Unexpected fixture entries were left untouched at " + directoryToRemove + ".");
                        }
                    }
                }
                catch (Exception ex)
                {
                    problems.Add("Could not remove the empty fixture directory " + directoryToRemove + ": " + ex.Message);
                }
            }
        }

        // Cleanup problems are appended to the message, and the main sequence's exception becomes
        // the inner exception.
        if (failure is not null || problems.Count > 0)
        {
            throw new InvalidOperationException("Native Recycle Bin fixture checks failed." +
                (problems.Count > 0 ? "\n" + string.Join("\n", problems) : ""), failure);
        }

        Console.WriteLine("PASS: native Windows Recycle Bin fixture round-trip, exact-byte restoration, collision refusal, and retry undo.");
        Console.WriteLine("PASS: native Windows Recycle Bin nested-directory receipt, exact names and byte restoration.");
        Console.WriteLine("PASS: permanent file and nested-directory deletion, with changed-source refusal.");
        // Returns before the local functions below, which share the fixture variables.
        return;

        // Walks from the path up through each ancestor that is still within the fixture, and
        // rejects the path if any of them has the ReparsePoint attribute.
        bool IsWithinSandbox(string path)
        {
            if (!CleanupSafetyPolicy.IsWithin(path, fixture)) return false;
            for (var cursor = path; cursor is not null && CleanupSafetyPolicy.IsWithin(cursor, fixture);
                cursor = Path.GetDirectoryName(cursor))
            {
                // Never recursively delete through a link, even inside a unique test fixture.
                if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) return false;
            }
            return true;
        }

        // Compares the length before reading the file, so a size mismatch never loads the bytes.
        bool PayloadMatches(string path, byte[] expected)
            => File.Exists(path) && IsWithinSandbox(path) &&
               new FileInfo(path).Length == expected.Length && File.ReadAllBytes(path).AsSpan().SequenceEqual(expected);

        // Requires the exact top-level names, sorted ordinally, plus exactly one nested entry and
        // matching bytes in both files. A missing, extra or renamed entry fails.
        bool NestedTreeMatches()
        {
            if (!Directory.Exists(directory) || !Directory.Exists(nestedDirectory) ||
                !IsWithinSandbox(nestedDirectory))
            {
                return false;
            }
            return Directory.EnumerateFileSystemEntries(directory).Select(Path.GetFileName).Order(StringComparer.Ordinal)
                    .SequenceEqual(new[] { "Nested folder", "root.txt" }) &&
                Directory.EnumerateFileSystemEntries(nestedDirectory).Select(Path.GetFileName)
                    .SequenceEqual(new[] { "nested-文書.bin" }) &&
                PayloadMatches(rootFile, bytes) && PayloadMatches(nestedFile, nestedBytes);
        }

        bool PayloadIsIntact(string path)
        {
            // The directory is checked as a whole tree, while a file must be one of the known
            // files with its expected bytes.
            return path == directory ? NestedTreeMatches() : knownFiles.TryGetValue(path, out var payload) && PayloadMatches(path, payload);
        }

        async Task<TrashReceipt> RecycleFixture(string path)
        {
            // Refuses any path that is not one of the three known roots inside the fixture, and
            // content that has drifted before it is sent to the bin.
            Check(knownPaths.Contains(path) && CleanupSafetyPolicy.IsWithin(path, fixture), "refusing a path outside the private fixture");
            Check(PayloadIsIntact(path), "fixture content changed before dispatch");
            try
            {
                TrashReceipt receipt = await service.RecycleAsync(new CleanupItem(
                    path, path == directory ? bytes.Length + nestedBytes.Length : bytes.Length, path == directory,
                    CleanupFingerprint.Capture(path)), default);
                // The receipt is recorded before the next check, so if that check throws, the
                // finally block can still restore the object.
                pending.Add(receipt);
                Check(receipt.OriginalPath == path && !Exists(path),
                    "recycled fixture must leave its original path and retain an undo receipt");
                return receipt;
            }
            catch
            {
                // The native operation can fail after it has moved the object. Report that case
                // instead of silently orphaning a fixture entry.
                if (!Exists(path) && !pending.Any(receipt => receipt.OriginalPath == path))
                {
                    problems.Add("The fixture source disappeared without an undo receipt. Inspect the Windows Recycle Bin for " +
                        Path.GetFileName(path) + " (original path: " + path + ").");
                }
                throw;
            }
        }
    }

    /// <summary>
    /// The InvalidOperationException it throws is caught by the main sequence as its failure, or by
    /// a cleanup loop as a reported problem.
    /// </summary>
    internal static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("Native Recycle Bin: " + message);
    }

    /// <summary>
    /// True when either a file or a directory is at the path, so it serves both file and directory
    /// fixtures.
    /// </summary>
    internal static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
}
