using Delve.Core;

namespace Delve.Desktop.Tests;

/// <summary>A folder the tests write and scan with Core's Scanner; deleted again on Dispose.</summary>
public sealed class ScannedTree : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("delve-desktop-").FullName;
    public Entry Root { get; }

    public ScannedTree()
    {
        Write("movie.mp4", 50_000);
        Write("docs/report.pdf", 20_000);
        Write("docs/notes.txt", 5_000);
        Write("src/app/main.cs", 8_000);
        Write("src/app/deep/util.cs", 4_000);
        Write("src/readme.md", 1_000);
        // Forty one-byte files beside a larger one are far below the map's smallest tile: they become one group.
        Write("small/keep.dat", 2_000);
        for (var index = 0; index < 40; index++) Write($"small/bit{index}.tmp", 1);
        Root = Scanner.Scan(Folder).Root;
    }

    public Entry Find(string name) => Root.Descendants().Single(entry => entry.Name == name);

    public void Dispose() => Directory.Delete(Folder, true);

    private void Write(string relative, int bytes)
    {
        var path = Path.Combine(Folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }
}
