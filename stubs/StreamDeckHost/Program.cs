// Stands in for the Stream Deck application: dotnet run --project stubs/StreamDeckHost -- <plugin folder>
// Each typed line is a command for the plugin, e.g. "appear se.torrenia.dorico.commandlist k1".
if (args.Length < 1)
{
    Console.WriteLine("Usage: StreamDeckHost <plugin folder>");
    return 1;
}
using var host = new StreamDeckHost.StreamDeckHost(Path.GetFullPath(args[0]), Console.WriteLine);
await host.StartAsync();
Console.WriteLine("Commands: appear <action> <context> [settings JSON], disappear <context>, press <context>, pi <context>, nopi <context>, send <context> <JSON>, settings <context> <JSON>, quit");
while (Console.ReadLine() is string line)
{
    try
    {
        if (!await host.CommandAsync(line)) break;
    }
    catch (Newtonsoft.Json.JsonException ex)
    {
        Console.WriteLine("Not JSON: " + ex.Message);
    }
}
return 0;
