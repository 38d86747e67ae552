// Stands in for the DoricoNet client library, which no registry here serves: the client of
// Dorico's Remote Control API.
using DoricoNet.Comms;
using DoricoNet.DataStructures;
using DoricoNet.Exceptions;
using DoricoNet.Requests;
using DoricoNet.Responses;
using Lea;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DoricoNet
{
    /// <summary>
    /// SessionToken is null for a client that Dorico has not yet allowed.
    /// </summary>
    public record ConnectionArguments(string SessionToken, string Address, string HandshakeVersion);

    public interface IDoricoRemote
    {
        /// <summary>
        /// How long each request waits for its answer, in ms.
        /// </summary>
        int Timeout { get; set; }

        bool IsConnected { get; }

        string SessionToken { get; }

        string CurrentStatus { get; }

        Task<bool> ConnectAsync(string clientName, ConnectionArguments arguments);

        Task<bool> DisconnectAsync();

        Task<AppInfo> GetAppInfoAsync();

        Task<CommandCollection> GetCommandsAsync();

        Task<Response> SendRequestAsync(Request request);

        Task<Response> GetFlowsAsync();

        Task<Response> GetLayoutsAsync();

        Task<Response> GetStatusAsync();

        Task<Response> GetLayoutOptionsAsync(int layoutId);

        Task<Response> GetLibraryCollectionsAsync();

        Task<Response> GetPlaybackTechniquesAsync();

        Task<Response> GetPropertiesAsync();
    }

    public class DoricoRemote(IClientWebSocketWrapper socket, IDoricoCommsContext comms, IEventAggregator events, ILogger logger) : IDoricoRemote
    {
        private Task reading;

        public int Timeout { get; set; } = 30000;

        public bool IsConnected => socket.IsOpen;

        public string SessionToken { get; private set; }

        public string CurrentStatus { get; private set; } = "Disconnected";

        /// <summary>
        /// Without a session token Dorico asks its user to allow the client and then hands out a
        /// token; with one, Dorico accepts it or refuses it.
        /// </summary>
        public async Task<bool> ConnectAsync(string clientName, ConnectionArguments arguments)
        {
            await CloseAsync();
            try
            {
                await socket.ConnectAsync(new Uri(arguments.Address));
            }
            catch (Exception ex)
            {
                logger.LogWarning("Unable to reach Dorico at {Address}: {Error}", arguments.Address, ex.Message);
                throw new DoricoException($"Unable to reach Dorico at {arguments.Address}", ex);
            }
            logger.LogInformation("Connected to {Address}", arguments.Address);
            reading = ReadAsync();

            string token = arguments.SessionToken;
            bool pairing = string.IsNullOrEmpty(token);
            var connect = new Request("connect", pairing ? "sessiontoken" : "response") { ["clientName"] = clientName, ["handshakeVersion"] = arguments.HandshakeVersion };
            if (pairing)
            {
                CurrentStatus = "Waiting for the user to allow the connection in Dorico";
                try
                {
                    token = (string)(await ExchangeAsync(connect))["sessionToken"];
                }
                catch (DoricoException ex) when (ex.InnerException is TimeoutException)
                {
                    logger.LogWarning("No session token from Dorico within {Timeout} ms", Timeout);
                    throw new DoricoException("Dorico did not allow the connection", new TimeoutException($"No sessionToken returned within {Timeout} ms"));
                }
                connect = new Request("acceptsessiontoken", "response") { ["sessionToken"] = token };
            }
            else
            {
                connect["sessionToken"] = token;
            }

            var response = new Response(await ExchangeAsync(connect));
            if (response.Code != "kConnected")
            {
                logger.LogWarning("Dorico refused the session token: {Code} {Message}", response.Code, response.Message);
                throw new DoricoException<Response>(response, "Dorico refused the connection", new Exception($"Unable to connect with sessionToken '{token}': {response.Message}"));
            }
            SessionToken = token;
            CurrentStatus = "Connected";
            logger.LogInformation("Session with Dorico started");
            return true;
        }

        public async Task<bool> DisconnectAsync()
        {
            bool wasOpen = socket.IsOpen;
            if (wasOpen)
            {
                var disconnect = new Request("disconnect", null);
                logger.LogTrace("Sent: {Message}", disconnect);
                try
                {
                    await socket.SendAsync(disconnect.ToString());
                }
                catch (Exception ex)
                {
                    logger.LogWarning("Disconnect failed: {Error}", ex.Message);
                }
            }
            await CloseAsync();
            logger.LogInformation("Disconnected from Dorico");
            return wasOpen;
        }

        public async Task<AppInfo> GetAppInfoAsync() => (await ExchangeAsync(new Request("getappinfo", "version") { ["info"] = "version" })).ToObject<AppInfo>();

        public async Task<CommandCollection> GetCommandsAsync() => new CommandCollection((await ExchangeAsync(new Request("getcommands", "commandlist")))["commands"].ToObject<List<CommandInfo>>());

        public async Task<Response> SendRequestAsync(Request request) => new Response(await ExchangeAsync(request));

        public Task<Response> GetFlowsAsync() => SendRequestAsync(new Request("getflows", null));

        public Task<Response> GetLayoutsAsync() => SendRequestAsync(new Request("getlayouts", null));

        public Task<Response> GetStatusAsync() => SendRequestAsync(new Request("getstatus", null));

        public Task<Response> GetLayoutOptionsAsync(int layoutId) => SendRequestAsync(new Request("getlayoutoptions", null) { ["layoutID"] = layoutId });

        public Task<Response> GetLibraryCollectionsAsync() => SendRequestAsync(new Request("getlibrarycollections", null));

        public Task<Response> GetPlaybackTechniquesAsync() => SendRequestAsync(new Request("getplaybacktechniques", null));

        public Task<Response> GetPropertiesAsync() => SendRequestAsync(new Request("getproperties", null));

        private async Task<JObject> ExchangeAsync(Request request)
        {
            logger.LogTrace("Sent: {Message}", request);
            try
            {
                return await comms.ExchangeAsync(socket, request, Timeout);
            }
            catch (DoricoException ex)
            {
                logger.LogWarning("{Request} failed: {Error}", request.Json["message"], ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Publishes each message from Dorico until the socket closes.
        /// </summary>
        private async Task ReadAsync()
        {
            try
            {
                while (await socket.ReceiveAsync() is string text)
                {
                    logger.LogTrace("Received: {Message}", text);
                    events.Publish(JObject.Parse(text));
                }
            }
            catch (Exception ex)
            {
                logger.LogTrace("Reading from Dorico ended: {Error}", ex.Message);
            }
            events.Publish(new ConnectionClosed());
        }

        private async Task CloseAsync()
        {
            SessionToken = null;
            CurrentStatus = "Disconnected";
            await socket.CloseAsync();
            if (reading != null) await reading;
            reading = null;
        }
    }
}
