// Stands in for Dorico's Remote Control server, which doesn't run here. It answers the Remote
// Control API on ws://127.0.0.1:4560, allows every new client at once (unless told to refuse),
// checks commands against commands.json and writes each accepted one to Dorico's application.log.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DoricoHost
{
    public sealed class DoricoServer(bool refuse, Action<string> print) : IDisposable
    {
        public const int Port = 4560;

        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly List<WebSocket> sockets = new List<WebSocket>();
        private readonly JArray commands = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "commands.json")));

        /// <summary>
        /// The log in the Dorico folder that the plugin looks for on this system.
        /// </summary>
        public static string ApplicationLog => Path.Combine(
            OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "Library", "Preferences")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Steinberg"),
            "Dorico 5", "application.log");

        public void Start()
        {
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                try
                {
                    var request = await listener.GetContextAsync();
                    if (request.Request.IsWebSocketRequest)
                    {
                        var socket = (await request.AcceptWebSocketAsync(null)).WebSocket;
                        lock (sockets) sockets.Add(socket);
                        _ = ServeAsync(socket);
                    }
                    else
                    {
                        request.Response.StatusCode = 400;
                        request.Response.Close();
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private async Task ServeAsync(WebSocket socket)
        {
            bool connected = false;
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    var request = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    print("Request: " + request.ToString(Formatting.None));
                    if ((string)request["message"] == "disconnect") break;
                    var answer = Answer(request, ref connected);
                    if (answer == null) continue;
                    print("Answer:  " + answer.ToString(Formatting.None));
                    await socket.SendAsync(Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception ex)
            {
                print("Connection ended: " + ex.Message);
            }
        }

        /// <summary>
        /// Null when no answer goes back: a refused new client waits, as at an unanswered popup.
        /// </summary>
        private JObject Answer(JObject request, ref bool connected)
        {
            string token = (string)request["sessionToken"];
            switch ((string)request["message"])
            {
                case "connect" when string.IsNullOrEmpty(token):
                    if (refuse) return null;
                    token = Guid.NewGuid().ToString();
                    lock (tokens) tokens.Add(token);
                    return new JObject { ["message"] = "sessiontoken", ["sessionToken"] = token };
                case "connect":
                case "acceptsessiontoken":
                    lock (tokens) connected = tokens.Contains(token);
                    return connected ? Response("kConnected") : Response("kError", $"Unknown session token '{token}'");
                case var _ when !connected:
                    return Response("kNotConnected", "Connect first");
                case "getcommands":
                    return new JObject { ["message"] = "commandlist", ["commands"] = commands };
                case "getappinfo":
                    // This stub always reports the fixed values Pro and 5.1.0, whereas Dorico
                    // reports the variant and version that is actually running.
                    return new JObject { ["message"] = "version", ["variant"] = "Pro", ["number"] = "5.1.0" };
                case "command":
                    return Execute((string)request["command"] ?? string.Empty);
                // Requests that the client library also sends, such as getflows, getlayouts or
                // getstatus, get kError here, whereas Dorico answers them with the data they ask
                // for.
                default:
                    return Response("kError", $"Unsupported request '{request["message"]}'");
            }
        }

        /// <summary>
        /// "Name?a=1&amp;b=2": the name must be known and each required parameter given.
        /// </summary>
        private JObject Execute(string command)
        {
            var parts = command.Split('?', 2);
            var given = parts.Length > 1 ? parts[1].Split('&').Select(p => p.Split('=')[0]).ToList() : [];
            var known = commands.FirstOrDefault(c => (string)c["name"] == parts[0]);
            if (known == null) return Response("kError", $"Unknown command '{parts[0]}'");
            var missing = (known["requiredParameters"]?.Values<string>() ?? []).Where(p => !given.Contains(p)).ToList();
            if (missing.Count > 0) return Response("kError", $"Command '{parts[0]}' needs the parameter(s) {string.Join(", ", missing)}");

            Directory.CreateDirectory(Path.GetDirectoryName(ApplicationLog));
            File.AppendAllText(ApplicationLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Executing command: {command}\n");
            return Response("kOK");
        }

        private static JObject Response(string code, string detail = null)
        {
            var response = new JObject { ["message"] = "response", ["code"] = code };
            if (detail != null) response["detail"] = detail;
            return response;
        }

        /// <summary>
        /// Stops listening and drops every client, as when Dorico quits.
        /// </summary>
        public void Dispose()
        {
            listener.Close();
            lock (sockets) sockets.ForEach(s => s.Abort());
        }
    }
}
