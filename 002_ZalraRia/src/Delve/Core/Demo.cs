/*
 * Builds a fixed sample tree for previewing the interface without scanning: a root holding six
 * folders of 28 files each, with byte totals and file counts summed by hand at each level.
 */
namespace Delve.Core;

public static class Demo
{
    public static Entry Create()
    {
        var root = new Entry("Preview disk", "Demo — no real files", true, null);
        string[] folders = ["Documents", "Movies", "Developer", "Pictures", "Music", "Downloads"];
        string[] extensions = ["pdf", "mp4", "cs", "jpg", "flac", "zip"];
        string[] prefixes = ["Archive", "Project", "Collection", "Studio"];
        // The fixed seed gives the same sizes on every run, and multiplying two uniform values
        // skews sizes small, so each file gets 1024 bytes plus up to about 3e9.
        var random = new Random(42);
        for (var index = 0; index < folders.Length; index++)
        {
            var folder = new Entry(folders[index], folders[index], true, root);
            root.Children.Add(folder);
            for (var item = 0; item < 28; item++)
            {
                folder.Children.Add(new Entry($"{prefixes[item % 4]} {item + 1:00}.{extensions[index]}", $"{folders[index]}/sample-{item}", false, folder)
                {
                    Bytes = (long)(random.NextDouble() * random.NextDouble() * 3e9) + 1024L,
                    FileCount = 1
                });
            }
            folder.Bytes = folder.Children.Sum(c => c.Bytes);
            folder.FileCount = folder.Children.Count;
        }
        root.Bytes = root.Children.Sum(c => c.Bytes);
        // The root counts 168 files: six folders of 28.
        root.FileCount = root.Children.Sum(c => c.FileCount);
        return root;
    }
}
