// Stands in for the Stream Deck application, which doesn't run here. It starts the plugin as the
// application does, sends it the events that typed commands name, prints each message it sends
// back, keeps each key's settings, and relays property inspector pages opened in a browser.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreamDeckHost
{
    public sealed class StreamDeckHost : IDisposable
    {
        private readonly string pluginFolder;
        private readonly string workingFolder;
        private readonly Action<string> print;
        private readonly JObject manifest;
        private readonly HttpListener listener = new HttpListener();
        private readonly TaskCompletionSource registered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Dictionary<string, Key> keys = new Dictionary<string, Key>();
        private Peer plugin;

        /// <summary>
        /// workingFolder is the folder the plugin starts in; the plugin folder unless named.
        /// </summary>
        public StreamDeckHost(string pluginFolder, Action<string> print, string workingFolder = null)
        {
            this.pluginFolder = pluginFolder;
            this.workingFolder = workingFolder ?? pluginFolder;
            this.print = print;
            manifest = JObject.Parse(File.ReadAllText(Path.Combine(pluginFolder, "manifest.json")));
        }

        public int Port { get; private set; }

        public Process Plugin { get; private set; }

        /// <summary>
        /// Each message that the plugin sends.
        /// </summary>
        public event Action<JObject> Received;

        /// <summary>
        /// Listens on a free port, starts the plugin and waits until it has registered.
        /// </summary>
        public async Task StartAsync()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            _ = AcceptAsync();

            string uuid = (string)manifest["UUID"];
            var info = new JObject
            {
                ["application"] = new JObject { ["language"] = "en", ["platform"] = OperatingSystem.IsWindows() ? "windows" : "mac", ["version"] = "6.4.0" },
                ["plugin"] = new JObject { ["uuid"] = uuid, ["version"] = manifest["Version"] },
                ["devices"] = new JArray(new JObject { ["id"] = "device1", ["name"] = "Stream Deck", ["size"] = new JObject { ["columns"] = 5, ["rows"] = 3 }, ["type"] = 0 }),
            };
            var start = new ProcessStartInfo(Path.Combine(pluginFolder, (string)manifest[OperatingSystem.IsWindows() ? "CodePath" : "CodePathMac"]))
            {
                WorkingDirectory = workingFolder,
                UseShellExecute = false,
            };
            foreach (var arg in new[] { "-port", Port.ToString(), "-pluginUUID", uuid, "-registerEvent", "registerPlugin", "-info", info.ToString(Formatting.None) })
            {
                start.ArgumentList.Add(arg);
            }
            Plugin = Process.Start(start);
            print($"Started {start.FileName}, waiting for it to register on port {Port}");
            if (await Task.WhenAny(registered.Task, Task.Delay(30000)) != registered.Task) throw new TimeoutException("The plugin did not register");
            print("Plugin registered");
        }

        /// <summary>
        /// Carries out one typed command; false after "quit".
        /// </summary>
        public async Task<bool> CommandAsync(string line)
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return true;
            if (parts[0] == "quit")
            {
                await plugin.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return false;
            }
            if (parts.Length < 2)
            {
                print($"Unknown command '{line}'");
                return true;
            }
            string context = parts[1];
            string rest = parts.Length > 2 ? parts[2] : null;
            switch (parts[0])
            {
                case "appear":
                    // "appear <action> <context> [settings JSON]"
                    var appear = rest?.Split(' ', 2) ?? [];
                    if (appear.Length == 0)
                    {
                        print("Usage: appear <action> <context> [settings JSON]");
                        break;
                    }
                    context = appear[0];
                    Key key;
                    lock (keys)
                    {
                        key = Lookup(context) ?? new Key(context, parts[1], keys.Count);
                        keys[context] = key;
                    }
                    if (appear.Length > 1) key.Settings = JObject.Parse(appear[1]);
                    await SendToPluginAsync("willAppear", key, key.Payload());
                    print($"Property inspector of {context}: http://127.0.0.1:{Port}/{manifest["Actions"].First(a => (string)a["UUID"] == key.Action)["PropertyInspectorPath"]}?context={context}");
                    break;
                case "disappear" when Find(context) is Key found:
                    await SendToPluginAsync("willDisappear", found, found.Payload());
                    break;
                case "press" when Find(context) is Key found:
                    // keyUp follows keyDown at once here, whereas the Stream Deck application
                    // sends keyUp only when the key is physically released.
                    await SendToPluginAsync("keyDown", found, found.Payload());
                    await SendToPluginAsync("keyUp", found, found.Payload());
                    break;
                case "pi" when Find(context) is Key found:
                    await SendToPluginAsync("propertyInspectorDidAppear", found, null);
                    break;
                case "nopi" when Find(context) is Key found:
                    await SendToPluginAsync("propertyInspectorDidDisappear", found, null);
                    break;
                case "send" when Find(context) is Key found:
                    await SendToPluginAsync("sendToPlugin", found, JObject.Parse(rest ?? "{}"));
                    break;
                case "settings" when Find(context) is Key found:
                    await ChangeSettingsAsync(found, JObject.Parse(rest ?? "{}"));
                    break;
                case "disappear" or "press" or "pi" or "nopi" or "send" or "settings":
                    break;
                default:
                    print($"Unknown command '{line}'");
                    break;
            }
            return true;
        }

        private Key Lookup(string context)
        {
            lock (keys)
            {
                return keys.GetValueOrDefault(context);
            }
        }

        private Key Find(string context)
        {
            var key = Lookup(context);
            if (key == null) print($"No key '{context}': appear it first");
            return key;
        }

        private Task SendToPluginAsync(string evt, Key key, JObject payload)
        {
            // Every message names "device1" here, whereas the application names the device the key
            // is really on.
            var message = new JObject { ["event"] = evt, ["action"] = key.Action, ["context"] = key.Context, ["device"] = "device1" };
            if (payload != null) message["payload"] = payload;
            return plugin.SendAsync(message);
        }

        /// <summary>
        /// Settings from a typed command or a page are kept and sent as didReceiveSettings.
        /// </summary>
        private Task ChangeSettingsAsync(Key key, JObject changes)
        {
            key.Settings.Merge(changes, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return SendToPluginAsync("didReceiveSettings", key, key.Payload());
        }

        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext request;
                try
                {
                    request = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                if (request.Request.IsWebSocketRequest)
                {
                    _ = ServeSocketAsync(request);
                }
                else
                {
                    ServeFile(request);
                }
            }
        }

        /// <summary>
        /// The first message tells the plugin (registerPlugin) from a page (registerPropertyInspector
        /// with its key's context as uuid).
        /// </summary>
        private async Task ServeSocketAsync(HttpListenerContext request)
        {
            var peer = new Peer((await request.AcceptWebSocketAsync(null)).WebSocket);
            var first = await peer.ReceiveAsync();
            if ((string)first?["event"] == "registerPlugin")
            {
                plugin = peer;
                registered.TrySetResult();
                while (await peer.ReceiveAsync() is JObject message)
                {
                    print(message.ToString(Formatting.None));
                    Received?.Invoke(message);
                    var key = Lookup((string)message["context"] ?? string.Empty);
                    if ((string)message["event"] == "setSettings" && key != null) key.Settings = (JObject)message["payload"].DeepClone();
                    if ((string)message["event"] == "sendToPropertyInspector" && key?.Page != null) await key.Page.SendAsync(message);
                }
                print("Plugin disconnected");
            }
            else if ((string)first?["event"] == "registerPropertyInspector" && Lookup((string)first["uuid"]) is Key key)
            {
                key.Page = peer;
                print($"Property inspector of {key.Context} connected");
                await SendToPluginAsync("propertyInspectorDidAppear", key, null);
                while (await peer.ReceiveAsync() is JObject message)
                {
                    if ((string)message["event"] == "sendToPlugin") await SendToPluginAsync("sendToPlugin", key, (JObject)message["payload"]);
                    if ((string)message["event"] == "setSettings") await ChangeSettingsAsync(key, (JObject)message["payload"]);
                }
                key.Page = null;
                print($"Property inspector of {key.Context} closed");
                await SendToPluginAsync("propertyInspectorDidDisappear", key, null);
            }
        }

        /// <summary>
        /// Serves the plugin folder to a browser. A key's property inspector page (with ?context=)
        /// gets the call that the application makes to connect it.
        /// </summary>
        private void ServeFile(HttpListenerContext request)
        {
            string path = Path.GetFullPath(Path.Combine(pluginFolder, Uri.UnescapeDataString(request.Request.Url.AbsolutePath.TrimStart('/'))));
            using var response = request.Response;
            if (!path.StartsWith(pluginFolder) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            var content = File.ReadAllBytes(path);
            string context = request.Request.QueryString["context"];
            if (context != null && Lookup(context) is Key key)
            {
                var actionInfo = new JObject { ["action"] = key.Action, ["context"] = context, ["device"] = "device1", ["payload"] = key.Payload() };
                // The page gets an empty info object '{}' here, whereas the Stream Deck
                // application passes the page the same application, plugin and device info it
                // gives the plugin.
                string connect = $"<script>connectElgatoStreamDeckSocket({Port}, '{context}', 'registerPropertyInspector', '{{}}', {JsonConvert.ToString(actionInfo.ToString(Formatting.None))});</script>";
                content = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(content).Replace("</body>", connect + "</body>"));
            }
            response.ContentType = Path.GetExtension(path) switch
            {
                ".html" => "text/html; charset=utf-8",
                ".js" => "text/javascript",
                ".css" => "text/css",
                ".svg" => "image/svg+xml",
                ".gif" => "image/gif",
                _ => "application/octet-stream",
            };
            response.OutputStream.Write(content);
        }

        /// <summary>
        /// Closes the plugin's connection, waits for the plugin to end and stops it if it doesn't.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (plugin?.Socket.State == WebSocketState.Open) plugin.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(5000);
            }
            catch (Exception)
            {
                // The plugin is stopped below in any case.
            }
            if (Plugin != null && !Plugin.WaitForExit(10000)) Plugin.Kill(true);
            listener.Close();
        }

        private sealed class Key(string context, string action, int column)
        {
            public string Context { get; } = context;
            public string Action { get; } = action;
            public JObject Settings { get; set; } = new JObject();
            public Peer Page { get; set; }

            /// <summary>
            /// Coordinates come from the order in which keys first appeared, on a fixed grid of
            /// five columns: the seventh key (index 6) is column 1, row 1. The application gives
            /// each key's real place on the device.
            /// </summary>
            public JObject Payload() => new JObject
            {
                ["settings"] = Settings,
                ["coordinates"] = new JObject { ["column"] = column % 5, ["row"] = column / 5 },
                ["isInMultiAction"] = false,
            };
        }

        /// <summary>
        /// A WebSocket of JSON text messages, sent one at a time.
        /// </summary>
        private sealed class Peer(WebSocket socket)
        {
            private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

            public WebSocket Socket { get; } = socket;

            public async Task SendAsync(JObject message)
            {
                await sending.WaitAsync();
                try
                {
                    await Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception)
                {
                    // A closed peer misses the message.
                }
                finally
                {
                    sending.Release();
                }
            }

            public async Task<JObject> ReceiveAsync()
            {
                var buffer = new byte[8192];
                using var text = new MemoryStream();
                try
                {
                    while (true)
                    {
                        var result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close) return null;
                        text.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage) return JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
