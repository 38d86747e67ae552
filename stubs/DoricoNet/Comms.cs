// Stands in for the DoricoNet client library, which no registry here serves: the WebSocket to
// Dorico and the exchange of one request for its answer.
using System.Net.WebSockets;
using System.Text;
using DoricoNet.Exceptions;
using DoricoNet.Requests;
using Lea;
using Newtonsoft.Json.Linq;

namespace DoricoNet.Comms
{
    public interface IClientWebSocketWrapper : IDisposable
    {
        bool IsOpen { get; }

        /// <summary>
        /// Opens a new socket; an earlier one must be closed first.
        /// </summary>
        Task ConnectAsync(Uri address);

        Task SendAsync(string text);

        /// <summary>
        /// The next text message, or null once the socket has closed.
        /// </summary>
        Task<string> ReceiveAsync();

        /// <summary>
        /// Closes the socket; a pending ReceiveAsync then ends.
        /// </summary>
        Task CloseAsync();
    }

    public class ClientWebSocketWrapper : IClientWebSocketWrapper
    {
        private ClientWebSocket socket;
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        public bool IsOpen => socket?.State == WebSocketState.Open;

        public async Task ConnectAsync(Uri address)
        {
            socket?.Dispose();
            socket = new ClientWebSocket();
            await socket.ConnectAsync(address, CancellationToken.None);
        }

        public async Task SendAsync(string text)
        {
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
        }

        public async Task<string> ReceiveAsync()
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return null;
                }
                text.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
            }
        }

        public async Task CloseAsync()
        {
            if (socket == null) return;
            try
            {
                using var wait = new CancellationTokenSource(2000);
                if (IsOpen) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, wait.Token);
            }
            catch (Exception)
            {
                // The socket is aborted below in any case.
            }
            socket.Dispose();
        }

        public void Dispose()
        {
            socket?.Dispose();
        }
    }

    /// <summary>
    /// Published when the socket to Dorico has closed, so that a waiting exchange ends at once.
    /// </summary>
    public class ConnectionClosed { }

    public interface IDoricoCommsContext
    {
        /// <summary>
        /// Sends the request and waits up to timeout ms for its answer among the messages
        /// published as JObject; one exchange at a time.
        /// </summary>
        Task<JObject> ExchangeAsync(IClientWebSocketWrapper socket, Request request, int timeout);
    }

    public class DoricoCommsContext(IEventAggregator events) : IDoricoCommsContext
    {
        private readonly SemaphoreSlim one = new SemaphoreSlim(1, 1);

        public async Task<JObject> ExchangeAsync(IClientWebSocketWrapper socket, Request request, int timeout)
        {
            var answer = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            await one.WaitAsync();
            try
            {
                using var onMessage = events.Subscribe<JObject>(message =>
                {
                    if (request.Answer == null || (string)message["message"] == request.Answer) answer.TrySetResult(message);
                });
                using var onClose = events.Subscribe<ConnectionClosed>(_ => answer.TrySetException(new DoricoException("The connection to Dorico closed")));
                try
                {
                    await socket.SendAsync(request.ToString());
                }
                catch (Exception ex)
                {
                    throw new DoricoException("Unable to send to Dorico", ex);
                }
                if (await Task.WhenAny(answer.Task, Task.Delay(timeout)) != answer.Task)
                {
                    throw new DoricoException($"No answer from Dorico to '{request.Json["message"]}'", new TimeoutException($"No '{request.Answer}' message within {timeout} ms"));
                }
                return await answer.Task;
            }
            finally
            {
                one.Release();
            }
        }
    }
}
