using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorico.Tests
{
    /// <summary>
    /// The built plugin, started by the Stream Deck stand-in in a folder and a home folder of its
    /// own; it records what the plugin sends.
    /// </summary>
    public sealed class PluginRun : IDisposable
    {
        private readonly ConcurrentQueue<JObject> received = new ConcurrentQueue<JObject>();

        public PluginRun(string home = null)
        {
            Home = home ?? Directory.CreateTempSubdirectory("home").FullName;
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Folder = Directory.CreateTempSubdirectory("plugin").FullName;
            Host = new StreamDeckHost.StreamDeckHost(AppContext.BaseDirectory, _ => { }, Folder);
            Host.Received += received.Enqueue;
            Host.Received += m =>
            {
                if ((string)m["event"] == "sendToPropertyInspector") LastPI = (JObject)m["payload"];
            };
        }

        public string Home { get; }

        public string Folder { get; }

        public StreamDeckHost.StreamDeckHost Host { get; }

        public string LogText => File.Exists(LogPath) ? File.ReadAllText(LogPath) : string.Empty;

        public string LogPath => Path.Combine(Folder, "pluginlog.txt");

        public string GlobalSettingsPath => Path.Combine(Home, "Library", "Application Support", "se.torrenia.midi.sdPlugin", "StreamDeckDoricoGlobalSettings.json");

        /// <summary>
        /// Starts the plugin with one key of the given action (context "k1").
        /// </summary>
        public PluginRun Start(string action = "se.torrenia.dorico.commandlist", string settings = "")
        {
            Host.StartAsync().Wait();
            Do($"appear {action} k1 {settings}");
            return this;
        }

        public void Do(string command) => Host.CommandAsync(command).Wait();

        /// <summary>
        /// The page's settings: the latest payload sent to the property inspector, with the
        /// changes made since.
        /// </summary>
        public JObject LastPI { get; private set; } = new JObject();

        /// <summary>
        /// Changes settings as the property inspector page does: it sends its whole settings.
        /// </summary>
        public void Set(string changes)
        {
            LastPI.Merge(JObject.Parse(changes), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            var settings = (JObject)LastPI.DeepClone();
            // The option lists are the plugin's to fill; the page doesn't send them back.
            foreach (var list in new[] { "l1", "l2", "l3", "l4" }) settings.Remove(list);
            Do("settings k1 " + settings.ToString(Formatting.None));
        }

        /// <summary>
        /// The first message since the last call that matches; earlier ones are dropped.
        /// </summary>
        public JObject WaitFor(Func<JObject, bool> match, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                while (received.TryDequeue(out var message))
                {
                    if (match(message)) return message;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("No matching message from the plugin");
        }

        /// <summary>
        /// The next sendToPropertyInspector payload that matches.
        /// </summary>
        public JObject WaitForPI(Func<JObject, bool> match, int seconds = 20) =>
            (JObject)WaitFor(m => (string)m["event"] == "sendToPropertyInspector" && match((JObject)m["payload"]), seconds)["payload"];

        public static void Until(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Condition not met in time");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }
}
