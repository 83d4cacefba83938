// Stand-in for the non-public launcher API and the game servers: runs StandInServer on the data
// folder beside the program until Ctrl+C.
using LauncherApi;

var port = args.Length == 2 && args[0] == "--port" ? int.Parse(args[1]) : 8787;
using var server = StandInServer.Start(Path.Combine(AppContext.BaseDirectory, "data"), port);
Console.WriteLine($"Serving {server.BaseUrl}; Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
