// Stands in for the StreamDeck-Tools library (BarRaider.SdTools): the plugin's connection to the
// Stream Deck application, which turns its WebSocket messages into calls on the action instances.
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using BarRaider.SdTools.Payloads;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BarRaider.SdTools
{
    public static class SDWrapper
    {
        /// <summary>
        /// Reads the launch arguments (-port -pluginUUID -registerEvent -info), registers with the
        /// Stream Deck application and handles its messages until the connection closes. With
        /// actionTypes null, the entry assembly's classes with a PluginActionId are the actions.
        /// </summary>
        public static void Run(string[] args, Type[] actionTypes)
        {
            var arguments = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                arguments[args[i]] = args[i + 1];
            }
            var actions = (actionTypes ?? Assembly.GetEntryAssembly().GetTypes())
                .Where(t => t.GetCustomAttribute<PluginActionIdAttribute>() != null)
                .ToDictionary(t => t.GetCustomAttribute<PluginActionIdAttribute>().ActionId);
            var info = JObject.Parse(arguments["-info"]).ToObject<StreamDeckInfo>();

            using var socket = new StreamDeckSocket();
            socket.ConnectAsync(new Uri("ws://127.0.0.1:" + arguments["-port"])).Wait();
            socket.SendAsync(new JObject { ["event"] = arguments["-registerEvent"], ["uuid"] = arguments["-pluginUUID"] }).Wait();

            var instances = new Dictionary<string, (KeypadBase Action, SDConnection Connection)>();
            using var tick = new Timer(_ =>
            {
                foreach (var instance in Snapshot(instances)) Call(() => instance.OnTick());
            }, null, 1000, 1000);

            while (socket.ReceiveAsync().Result is JObject message)
            {
                string evt = (string)message["event"];
                string context = (string)message["context"] ?? string.Empty;
                var payload = message["payload"] as JObject ?? new JObject();
                (KeypadBase Action, SDConnection Connection) found;
                lock (instances)
                {
                    instances.TryGetValue(context, out found);
                }
                Call(() =>
                {
                    switch (evt)
                    {
                        case "willAppear" when found.Action != null:
                            found.Action.SecondActivation();
                            break;
                        case "willAppear":
                            string action = (string)message["action"];
                            if (!actions.TryGetValue(action, out var type)) break;
                            var connection = new SDConnection(socket, action, context);
                            var created = (KeypadBase)Activator.CreateInstance(type, connection, new InitialPayload(payload, info));
                            lock (instances)
                            {
                                instances[context] = (created, connection);
                            }
                            break;
                        case "willDisappear" when found.Action != null:
                            lock (instances)
                            {
                                instances.Remove(context);
                            }
                            found.Action.Dispose();
                            break;
                        // A press runs beside the reading, so a long one holds up no later message.
                        case "keyDown" when found.Action != null:
                            Task.Run(() => Call(() => found.Action.KeyPressed(new KeyPayload(payload))));
                            break;
                        case "keyUp" when found.Action != null:
                            Task.Run(() => Call(() => found.Action.KeyReleased(new KeyPayload(payload))));
                            break;
                        case "didReceiveSettings" when found.Action != null:
                            found.Action.ReceivedSettings(new ReceivedSettingsPayload(payload));
                            break;
                        case "didReceiveGlobalSettings":
                            foreach (var instance in Snapshot(instances)) instance.ReceivedGlobalSettings(new ReceivedGlobalSettingsPayload(payload));
                            break;
                        default:
                            found.Connection?.Raise(evt, message);
                            break;
                    }
                });
            }
        }

        private static List<KeypadBase> Snapshot(Dictionary<string, (KeypadBase Action, SDConnection Connection)> instances)
        {
            lock (instances)
            {
                return instances.Values.Select(i => i.Action).ToList();
            }
        }

        /// <summary>
        /// An action's exception is logged, so that it ends neither the reading nor the timer.
        /// </summary>
        private static void Call(Action call)
        {
            try
            {
                call();
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(TracingLevel.ERROR, $"SDWrapper [Exception: {ex}]", false);
            }
        }
    }

    /// <summary>
    /// The WebSocket to the Stream Deck application; JSON text messages, sent one at a time.
    /// </summary>
    internal sealed class StreamDeckSocket : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        public Task ConnectAsync(Uri address) => socket.ConnectAsync(address, CancellationToken.None);

        public async Task SendAsync(JObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
        }

        /// <summary>
        /// The next message, or null once the connection has closed.
        /// </summary>
        public async Task<JObject> ReceiveAsync()
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        return null;
                    }
                    text.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage) return JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                }
            }
            catch (WebSocketException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            socket.Dispose();
            sending.Dispose();
        }
    }
}
