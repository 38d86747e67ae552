// Stands in for Dorico's Remote Control server: dotnet run --project stubs/DoricoHost [-- --refuse]
// With --refuse, a new client is never allowed, as when Dorico's popup is left unanswered.
using var server = new DoricoHost.DoricoServer(args.Contains("--refuse"), Console.WriteLine);
server.Start();
Console.WriteLine($"Dorico stand-in listening on ws://127.0.0.1:{DoricoHost.DoricoServer.Port}, writing to '{DoricoHost.DoricoServer.ApplicationLog}'; Ctrl+C stops it");
await Task.Delay(Timeout.Infinite);
