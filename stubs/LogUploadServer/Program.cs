// Stands in for the log upload server: dotnet run --project stubs/LogUploadServer [-- <folder>]
// Point the plugin at it with DORICO_LOG_UPLOAD_URL=<the address it prints>.
var server = await LogUploadServer.UploadServer.StartAsync(args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("logs").FullName, Console.WriteLine);
Console.WriteLine($"Log upload stand-in at {server.UploadUrl}, storing in '{server.Folder}'; Ctrl+C stops it");
await server.App.WaitForShutdownAsync();
