using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using DelveHost;

// The server console: lines typed (or piped) on standard input run between frames; frames go on at
// thirty a second. At the end of input the host runs two more seconds and shuts down.
// Arguments: the folder the host keeps its files in, then --mod <guid> for each other mod the
// loader finds beside Delve.
string[] mods = args.Where((a, i) => i > 0 && args[i - 1] == "--mod").ToArray();
string root = args.FirstOrDefault(a => !a.StartsWith("--") && !mods.Contains(a)) ?? Path.Combine(Environment.CurrentDirectory, "delve-host");
var lines = new BlockingCollection<string>();
new Thread(() => { for (string line; (line = System.Console.In.ReadLine()) != null;) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();

var host = new Host(root, System.Console.WriteLine, mods);
System.Console.WriteLine($"Delve host example: a dedicated server with world \"Example\" in {root}. Type help for commands.");
try
{
    while (true)
    {
        host.Frame(1 / 30f);
        if (lines.TryTake(out string line, 33))
        {
            if (line.Trim() == "quit") break;
            if (line.Trim() == "restart")
            {
                host.Dispose();
                System.Console.WriteLine("(the server stopped and starts again)");
                host = new Host(root, System.Console.WriteLine, mods);
                continue;
            }
            host.Command(line);
        }
        else if (lines.IsCompleted)
        {
            host.Wait(2);
            break;
        }
    }
}
finally
{
    host.Dispose();
}
