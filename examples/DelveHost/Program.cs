using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using DelveHost;

// The server console: lines typed (or piped) on standard input run between frames; frames go on at
// thirty a second. At the end of input the host runs two more seconds and shuts down.
string root = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "delve-host");
var lines = new BlockingCollection<string>();
new Thread(() => { for (string line; (line = System.Console.In.ReadLine()) != null;) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();

using var host = new Host(root, System.Console.WriteLine);
System.Console.WriteLine($"Delve host example: a dedicated server with world \"Example\" in {root}. Type help for commands.");
while (true)
{
    host.Frame(1 / 30f);
    if (lines.TryTake(out string line, 33))
    {
        if (line.Trim() == "quit") break;
        host.Command(line);
    }
    else if (lines.IsCompleted)
    {
        host.Wait(2);
        break;
    }
}
