// Starts the example host: `dotnet run --project example [-batchmode] [host [port] | client [address] [port]]`,
// then reads one command a line from standard input until `quit` or the end of the input.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Example;
using Stubs;

var batchMode = args.Contains("-batchmode");
var words = args.Where(a => a != "-batchmode").ToArray();
var mode = words.FirstOrDefault();
var address = mode == "client" && words.Length > 1 ? words[1] : "127.0.0.1";
var port = words.Length > 1 && int.TryParse(words[^1], out var given) ? given : 7777;
Console.OutputEncoding = System.Text.Encoding.UTF8;
using var host = new Host(Console.Out, batchMode, mode, address, port);
var lines = new BlockingCollection<string>();
// Input is read on its own thread so the loop below can settle pending frame work during each 20
// ms wait that brings no line.
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
while (!lines.IsCompleted)
{
    if (lines.TryTake(out var line, 20))
    {
        if (line.Trim() == "quit") break;
        Console.WriteLine("> " + line);
        host.Command(line);
    }
    else if (Engine.FrameWorkPending) host.Settle();
}
