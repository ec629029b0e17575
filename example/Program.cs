// The start: does the game's part around the Downed mod on the stand-in host (stubs/VintagestoryAPI).
// Players named on the command line join (the first is the admin), the game ticks in real time,
// each line on standard input is chat typed by the first player; it ends at the end of input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Downed;
using Vintagestory.Host;

string[] names = args.Length > 0 ? args : new[] { "Alice" };
using var host = new GameHost(typeof(DownedModSystem).Assembly, AppContext.BaseDirectory, Path.GetFullPath("config")) { Echo = true };
host.Output.ForEach(Console.WriteLine);
foreach (string name in names) host.Join(name);

var lines = new ConcurrentQueue<string>();
int ended = 0;
// Stdin is read on a background thread so a blocking ReadLine never stalls the tick loop. The flag
// is set only after the last line has been queued.
new Thread(() =>
{
    using var input = new StreamReader(Console.OpenStandardInput());
    string line;
    while ((line = input.ReadLine()) != null) lines.Enqueue(line);
    Volatile.Write(ref ended, 1);
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
long last = 0;
// The loop keeps going after input ends until every queued line has been sent as chat.
while (Volatile.Read(ref ended) == 0 || !lines.IsEmpty)
{
    while (lines.TryDequeue(out string line)) host.Chat(names[0], line);
    Thread.Sleep(50);
    long now = clock.ElapsedMilliseconds;
    // Each tick gets the real milliseconds since the previous one, about 50 plus the time spent
    // sending chat.
    host.Tick((int)(now - last));
    last = now;
}
