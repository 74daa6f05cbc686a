/*
 * Round-trips WorkspacePreferences through a JSON file in a temporary folder and checks that old,
 * null and malformed files load usable values. It also checks how SpaceSavedTally undoes and
 * resets changes. xUnit builds a new instance per test, so each test gets its own folder, which
 * Dispose deletes with its contents.
 */
using Delve.Core;

namespace Delve.Core.Tests;

public sealed class PreferencesTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("delve-preferences-").FullName;
    private string FilePath => Path.Combine(folder, "preferences.json");

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void PreferencesSurviveSaveAndLoad()
    {
        var preferences = new WorkspacePreferences { PreferredLanguage = "de-DE", AllowFileOperations = false, HiddenExtensions = ["LOG"] };
        // Only the largest-files table gets a sort; the other table keeps its "OnDisk" sort after
        // loading.
        preferences.FileTable(largest: true).Sort = "Name";
        preferences.SpaceSaved.Record(2048, 3, DateTimeOffset.UnixEpoch.AddDays(1));

        preferences.Save(FilePath);
        var loaded = WorkspacePreferences.Load(FilePath);

        Assert.Equal(("de-DE", false, true), (loaded.PreferredLanguage, loaded.AllowFileOperations, loaded.AllowReveal));
        Assert.Equal(["LOG"], loaded.HiddenExtensions);
        Assert.Equal(("Name", "OnDisk"), (loaded.FileTable(true).Sort, loaded.FileTable(false).Sort));
        // Totals are read only after the tally is bound to no account.
        loaded.SpaceSaved.BindAccount(null);
        Assert.Equal((2048L, 3), (loaded.SpaceSaved.Bytes, loaded.SpaceSaved.Items));
    }

    [Fact]
    public void OldNullOrBrokenFilesLoadSafely()
    {
        // The older top-level FileColumns and FileColumnWidths land in the largest-files table.
        // Null lists load as empty, and the folder table's width of 5 comes back as 32.
        File.WriteAllText(FilePath, """{"FileColumns":["Type"],"FileColumnOrder":null,"FileColumnWidths":{"Size":5000},"HiddenExtensions":null,"FolderTable":{"ColumnWidths":{"Size":5},"Columns":null}}""");
        var loaded = WorkspacePreferences.Load(FilePath);
        Assert.Empty(loaded.FileColumnOrder);
        Assert.Empty(loaded.HiddenExtensions);
        Assert.Equal(["Type"], loaded.FileTable(true).Columns);
        Assert.Equal(5000, loaded.FileTable(true).ColumnWidths["Size"]);
        Assert.Equal(new Dictionary<string, double> { ["Size"] = 32 }, loaded.FileTable(false).ColumnWidths);
        Assert.Empty(loaded.FileTable(false).Columns);

        File.WriteAllText(FilePath, """{"SpaceSaved":{"Bytes":2048,"Items":3}}""");
        var tally = WorkspacePreferences.Load(FilePath).SpaceSaved;
        tally.BindAccount(null);
        Assert.Equal((2048L, 3), (tally.Bytes, tally.Items));

        // Unparseable JSON and a missing file both load defaults instead of throwing.
        File.WriteAllText(FilePath, "{ not json");
        Assert.Equal("System", WorkspacePreferences.Load(FilePath).Appearance);
        Assert.True(WorkspacePreferences.Load(Path.Combine(folder, "missing.json")).AllowReveal);
    }

    [Fact]
    public void SpaceSavedResetDropsChangesMadeBeforeIt()
    {
        var tally = new SpaceSavedTally();
        // Record returns a marker of the change, and Revert uses it to take back 400 bytes and 1
        // item, leaving 1000 - 400 = 600 bytes and 2 - 1 = 1 item.
        var before = tally.Record(1000, 2, DateTimeOffset.UnixEpoch);
        tally.Revert(400, 1, before);
        Assert.Equal((600L, 1), (tally.Bytes, tally.Items));

        tally.Reset();
        // After Reset, a revert tied to an earlier marker has no effect, so only the later 50
        // bytes and 1 item remain.
        tally.Revert(600, 1, before);
        tally.Record(50, 1, DateTimeOffset.UnixEpoch);
        Assert.Equal((50L, 1), (tally.Bytes, tally.Items));
    }
}
