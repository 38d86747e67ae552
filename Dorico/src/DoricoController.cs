/*
 * Keeps one blocking connection from the plugin to Dorico through a DoricoNet remote resolved from
 * a small dependency-injection container. Initialize stores the saved session token and starts a
 * background thread that connects when needed, waits about five seconds per round, fetches the
 * command list once and raises ConnectionStateChangedEvent on each change. A new session token is
 * handed out through GUIDChangedEvent, and Initialize expects that saved token back. The cached
 * command list feeds the Property Inspector as a tree of folders and commands. Actions send
 * commands by name through SendCommand, and Reset, Disconnect and Dispose tear the connection
 * down.
 */
using BarRaider.SdTools;
using DoricoNet;
using DoricoNet.Comms;
using DoricoNet.Commands;
using DoricoNet.Exceptions;
using DoricoNet.Requests;
using DoricoNet.DataStructures;
using DoricoNet.Responses;
using Dorico.PropertyInspector;
using Lea;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dorico
{
    /// <summary>
    /// Every operation here waits on DoricoNet tasks, so callers block for the full round trip to
    /// Dorico or until the remote's Timeout runs out.
    /// </summary>
    class DoricoController : IDisposable
    {
        #region Public Events & Delegates
        /// <summary>
        /// msg is empty when the loop reports a plain change of state; TryConnect fills it with a
        /// hint for the user or with Dorico's error text.
        /// </summary>
        public delegate void ConnectionStateChanged(bool isConnected, string msg);
        public event ConnectionStateChanged ConnectionStateChangedEvent;

        /// <summary>
        /// Carries the new session token after a first-time connect, or an empty string once Dorico
        /// rejects the stored one, so the owner can save it and pass it back to Initialize.
        /// </summary>
        public delegate void GUIDChanged(string guid);
        public event GUIDChanged GUIDChangedEvent;

        #endregion

        #region Public Members

        internal static DoricoController Instance 
        { 
            get
            {
                // The lock makes lazy creation thread-safe, so every caller gets the same
                // controller even on first access from several threads.
                lock (Sync)
                {
                    return instance ??= new DoricoController();
                }
            }
        }

        /// <summary>
        /// Throws away the container and builds a fresh remote, while GUID, the connection thread
        /// and the cached command list stay as they are.
        /// </summary>
        internal void Reset()
        {
            lock (Sync)
            {
                // The connection loop clears this flag only after it sees the connection come
                // back.
                IsReConnecting = true;

                // A short timeout keeps the disconnect of a stuck connection from blocking for the
                // full 30 seconds.
                if (DoricoRemote != null) DoricoRemote.Timeout = 5000;

                try
                {
                    // Errors are swallowed because the old remote is dropped right after.
                    if (IsConnected) DoricoRemote?.DisconnectAsync()?.Wait();
                }
                catch { }

                serviceProvider?.Dispose();
                // Clearing services is what makes InitDorico build a new container; without it
                // InitDorico would return at once and keep the disposed remote.
                services = null;
                InitDorico();
            }
        }

        /// <summary>
        /// A socket that is open but has no session token yet, such as one waiting for the user to
        /// approve the popup in Dorico, does not count as connected.
        /// </summary>
        internal bool IsConnected => (DoricoRemote?.IsConnected ?? false) && 
                                     (!string.IsNullOrEmpty(DoricoRemote?.SessionToken));

        internal bool IsReConnecting { get; set; }

        internal string Version
        {
            get
            {
                // Fetched once and cached; the first read blocks on Dorico. While the remote is
                // null the field stays null, so the getter returns only the prefix and tries again
                // on the next read.
                version ??= DoricoRemote?.GetAppInfoAsync()?.Result?.ToString();
                return "Dorico " + version;
            }
        }

        #endregion

        #region Public functions

        internal void Initialize(string guid)
        {
            GUID = guid;

            // The remote must exist before the thread starts, because the thread uses it at once.
            InitDorico();
            // Cancelling the earlier token stops any loop started by a previous call at its next
            // wait.
            connectionToken?.Cancel();
            connectionToken = new CancellationTokenSource();
            ConnectionThread = new Thread(HandleConnection);
            ConnectionThread.Start(connectionToken.Token);
        }

        #endregion

        #region Private Members
        /// <summary>
        /// Sent with every connect attempt; this is the name the user is asked to approve in
        /// Dorico.
        /// </summary>
        private const string DoricoRemoteName = "StreamDeck Dorico Plugin";
        /// <summary>
        /// Null until the first successful fetch by the connection loop; the Property Inspector
        /// helpers read it and treat null as nothing loaded. A failed fetch leaves it null, so the
        /// loop tries again.
        /// </summary>
        internal DoricoNet.DataStructures.CommandCollection commands = null;
        /// <summary>
        /// Dorico's session token. Empty or blank means connecting without one, which needs the
        /// user to approve the connection.
        /// </summary>
        private string GUID;
        private string version = null;
        private IDoricoRemote DoricoRemote;
        private ServiceProvider serviceProvider;
        /// <summary>
        /// Non-null means the container has already been built; InitDorico checks it.
        /// </summary>
        private IServiceCollection services;
        /// <summary>
        /// Guards singleton creation and Reset.
        /// </summary>
        private static readonly object Sync = new object();
        private static DoricoController instance = null;
        private Thread ConnectionThread = null;
        /// <summary>
        /// Waited on together with the cancellation token; setting it wakes the loop before the
        /// five-second wait ends.
        /// </summary>
        private AutoResetEvent connectionContinue = new(false);
        /// <summary>
        /// The last state reported through ConnectionStateChangedEvent, so the event fires only on
        /// changes.
        /// </summary>
        private bool wasConnected = false;
        /// <summary>
        /// Limits the "trying to connect" log to once a minute; MinValue makes the first attempt
        /// log.
        /// </summary>
        private DateTime lastConnectionAttemptLog = DateTime.MinValue;
        private CancellationTokenSource connectionToken;

        private void InitDorico()
        {
            if (services == null)
            {
                // The logger forwards DoricoNet output into MyLogger. The event aggregator and
                // comms context are singletons. The socket wrapper and remote are transient, but
                // only one remote is resolved from each container.
                services = new ServiceCollection()
                    .AddSingleton<ILogger>(sp => LoggerFactory.Create(builder =>
                    {
                        builder.SetMinimumLevel(LogLevel.Trace)
                        .AddFilter("DoricoNet", LogLevel.Trace)
                        .AddFilter("DoricoRemote", LogLevel.Trace)
                        .AddConsole()
                        .AddProvider(new ForwardingLoggerProvider((level, message, ex) =>
                        {
                            // Trace output from DoricoNet is only logged at MyLogger level 3; all
                            // other levels need level 2.
                            if (level == LogLevel.Trace)
                            {
                                // There are too many trace messages => we need level 3
                                if (MyLogger.ShouldILogLevel3) LogDoricoMessage(level, message);
                            }
                            else
                            {
                                if (MyLogger.ShouldILogLevel2) LogDoricoMessage(level, message);
                            }
                        }));
                    }).CreateLogger("DoricoRemote"))
                    .AddSingleton<IEventAggregator, EventAggregator>()
                    .AddSingleton<IDoricoCommsContext, DoricoCommsContext>()
                    .AddTransient<IClientWebSocketWrapper, ClientWebSocketWrapper>()
                    .AddTransient<IDoricoRemote, DoricoRemote>();
                serviceProvider = services.BuildServiceProvider();

                DoricoRemote = serviceProvider.GetService<IDoricoRemote>();
                // A long first timeout gives the user time to answer Dorico's permission popup;
                // TryConnect lowers it again after each attempt.
                DoricoRemote.Timeout = 30000;
            }
        }

        private static void LogDoricoMessage(LogLevel level, string message)
        {
            // Messages with more than 15 line breaks, and all trace messages, keep their layout;
            // others are folded onto one row. A three-line warning becomes one row, while a
            // twenty-line dump stays as it is.
            int newlines = message.Count(c => c == '\n');
            var msg = newlines > 15 || level == LogLevel.Trace ? message : message.OnOneRow();
            MyLogger.Log(TracingLevel.DEBUG, $"DoricoNet:{level} [{msg}]");
        }

        /// <summary>
        /// Foreground thread responsible for handling connection to Dorico
        /// </summary>
        /// <param name="token"></param>
        private void HandleConnection(object token)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [Thread started]");

            // Thread.Start passes the token boxed as object, so it is unboxed here.
            CancellationToken cancelToken = (CancellationToken)token;

            while (true)
            {
                if (!IsConnected)
                {
                    // Blocks for up to the remote's Timeout while Dorico answers or the user
                    // decides on the popup.
                    TryConnect();
                }

                // Returning ends the thread; this happens on cancellation or on any error while
                // waiting.
                if (!WaitOrAbort(cancelToken)) return;

                // Runs before the state check, so once the fetch succeeds the command list is
                // already there when listeners hear about a new connection. That report can come
                // up to five seconds after the connect.
                GetDoricoCommands();

                if (IsConnected != wasConnected)
                {
                    // Only a transition to connected ends the reconnecting phase started by Reset.
                    if (IsConnected && IsReConnecting) IsReConnecting = false;
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [Connection state changed {wasConnected} => {IsConnected}]");
                    ConnectionStateChangedEvent?.Invoke(IsConnected, string.Empty);
                    wasConnected = IsConnected;
                }
            }
        }

        /// <summary>
        /// Try connecting to Dorico
        /// </summary>
        private void TryConnect()
        {
            // Declared outside the try so the task can still be disposed after an exception
            // skipped the disposal inside it.
            Task<bool>? connectTask = null;

            try
            {
                // Connect attempts get 30 seconds because a first connect waits on the user; the
                // end of the method lowers it to 5 seconds.
                DoricoRemote.Timeout = 30000;

                if (string.IsNullOrWhiteSpace(GUID))
                {
                    // No stored Dorico GUID - trying to get a new 
                    if (lastConnectionAttemptLog.AddMinutes(1) < DateTime.Now)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [Trying to connect to Dorico without a GUID]");
                        lastConnectionAttemptLog = DateTime.Now;
                    }

                    // The hint is raised before the call blocks, so the user sees it while Dorico
                    // shows its popup.
                    ConnectionStateChangedEvent?.Invoke(false, "Please confirm the popup in Dorico prompting you to allow connection for remote control from '\"'StreamDeck Dorico Plugin'\"'.");
                    // A null token asks Dorico for a new session, which Dorico must approve.
                    connectTask = DoricoRemote?.ConnectAsync(DoricoRemoteName, new ConnectionArguments(null, "ws://127.0.0.1:4560", "1.0"));

                    // Wait rethrows failures wrapped in AggregateException, which the filtered
                    // catches below pick apart.
                    connectTask?.Wait(); connectTask?.Dispose();

                    if (IsConnected)
                    {
                        // The new session token becomes the stored GUID, so later attempts take
                        // the stored-token path with no popup.
                        GUID = DoricoRemote.SessionToken;
                        GUIDChangedEvent?.Invoke(GUID);
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [Connected to Dorico, new GUID:{GUID}]");
                    }
                    else // Not connected yet - try connecting later
                    {
                        // Closing the half-open socket lets the next round start a fresh
                        // handshake.
                        DoricoRemote.DisconnectAsync().Wait();
                    }
                }
                else
                {
                    // We have a stored GUID - try connecting
                    if (lastConnectionAttemptLog.AddMinutes(1) < DateTime.Now)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [Trying to connect to Dorico with GUID:{GUID}]");
                        lastConnectionAttemptLog = DateTime.Now;
                    }

                    // Reconnecting with the stored token; if Dorico rejects it, the
                    // AggregateException handler below clears GUID.
                    connectTask = DoricoRemote?.ConnectAsync(DoricoRemoteName, new ConnectionArguments(GUID, "ws://127.0.0.1:4560", "1.0"));

                    connectTask?.Wait(); connectTask?.Dispose();

                    if (DoricoRemote?.IsConnected ?? false)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [Connected to Dorico with GUID:{GUID}]");
                    }
                }
            }
            catch (DoricoException ex)
            {
                // Logged whatever the MyLogger level, then ignored; the loop tries again on its
                // next round.
                MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [DoricoException: {ex}]");
                // Nothing we can do...
            }
            catch (AggregateException ex) when (ex.InnerException is DoricoException innerDoricoException)
            {
                // Rejected token: clearing it and telling the owner sends the next round down the
                // no-token path, which prompts the user again.
                if (innerDoricoException.InnerException?.Message?.StartsWith("Unable to connect with sessionToken") ?? false)
                {
                    GUID = string.Empty;
                    GUIDChangedEvent?.Invoke(GUID);
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [Invalid GUID - resetting]");
                }
                else if (innerDoricoException.InnerException?.Message?.StartsWith("No sessionToken returned") ?? false)
                {
                    // Dorico answered without a session token, meaning the user has not approved
                    // yet, so the hint is repeated.
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [No sessionToken returned. IsConnected = {DoricoRemote?.IsConnected ?? false}, CurrentStatus = {DoricoRemote?.CurrentStatus}]");
                    ConnectionStateChangedEvent?.Invoke(false, "Please confirm the popup in Dorico prompting you to allow connection for remote control from '\"'Stream Deck Dorico Plugin'\"'.");
                }
                else ConnectionStateChangedEvent?.Invoke(DoricoRemote?.IsConnected ?? false, innerDoricoException.InnerException?.Message);
            }
            catch (AggregateException ex)
            {
                // Any other wrapped failure is passed to listeners with its inner message, which
                // may be null.
                ConnectionStateChangedEvent?.Invoke(DoricoRemote?.IsConnected ?? false, ex.InnerException?.Message);
            }
            catch (ThreadAbortException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, $"DoricoController:HandleConnection [Exception: {ex}]");
            }

            // Runs after any exception that skipped the disposal inside the try.
            connectTask?.Dispose();

            // React faster
            DoricoRemote.Timeout = 5000;
        }

        /// <summary>
        /// Wait (max retry period) for next iteration
        /// </summary>
        /// <param name="cancelToken">The cancellation token</param>
        /// <returns>True if we are to continue</returns>
        private bool WaitOrAbort(CancellationToken cancelToken)
        {
            // Starts true; each error path and cancellation turns it false, which ends the
            // connection thread.
            bool result = true;

            try
            {
                // Returns when cancellation is signalled, when connectionContinue is set, or after
                // 5000 ms. The return value is ignored; only the token decides whether to stop.
                WaitHandle.WaitAny([cancelToken.WaitHandle, connectionContinue], TimeSpan.FromMilliseconds(5000));

                if (cancelToken.IsCancellationRequested)
                {
                    // Closes the connection before the thread ends.
                    DoricoRemote?.DisconnectAsync().Wait();
                    result = false;
                }
            }
            catch (ThreadAbortException ex)
            {
                // Any failure while waiting stops the thread, as cancellation does.
                if (MyLogger.ShouldILogLevel3) MyLogger.Log(TracingLevel.WARN, $"DoricoController:HandleConnection [WaitAny.ThreadAbortException: {ex}]");
                result = false;
            }
            catch (InvalidOperationException ex)
            {   // Case: token is Disposed => thread is being terminated
                if (MyLogger.ShouldILogLevel3) MyLogger.Log(TracingLevel.WARN, $"MidiController:HandleConnection [WaitAny.InvalidOperationException: {ex}]");
                result = false;
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILogLevel3) MyLogger.Log(TracingLevel.WARN, $"DoricoController:HandleConnection [WaitAny.Exception: {ex}]");
                result = false;
            }

            if (!result)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:HandleConnection [Thread stop]");
            }

            return result;
        }

        /// <summary>
        /// Get list of all commands availabled in Dorico
        /// </summary>
        private void GetDoricoCommands()
        {
            // The list is fetched once per controller. Only a null list triggers a fetch, so a
            // failed or null result is tried again on every round.
            if (commands == null)
            {
                if (!IsConnected) return;
                try
                {
                    var commandsTask = DoricoRemote?.GetCommandsAsync();
                    commandsTask?.Wait();
                    // Result is read after Wait, so it does not block a second time.
                    commands = commandsTask?.Result;

                    if (commands != null)
                    {
                        // The count is only logged at level 2.
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:GetDoricoCommands [Commands read: {commands?.Count()}]");
                    }
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.WARN, $"DoricoController:GetDoricoCommands [Exception: {ex}]");
                }
            }
        }

        private void GetDoricoVersion()
        {
            // Does nothing once the command list is loaded. The local version hides the field, so
            // the cache behind Version is not updated.
            if (commands == null)
            {
                if (!IsConnected) return;
                try
                {
                    var verTask = DoricoRemote?.GetAppInfoAsync();
                    verTask?.Wait();
                    string version = verTask?.Result.ToString();

                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:GetDoricoVersion [Version: {version}]");
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.WARN, $"DoricoController:GetDoricoVersion [Exception: {ex}]");
                }
            }
        }

        /// <summary>
        /// Asks Dorico in turn for app info, flows, layouts, status, layout options, library
        /// collections, playback techniques and properties, waiting for each. The results stay in
        /// locals and are dropped. The first failure skips the rest and is logged at level 2.
        /// </summary>
        public void GetDoricoFlows()
        {
            if (!IsConnected) return;
            try
            {
                var infoTask = DoricoRemote?.GetAppInfoAsync(); infoTask?.Wait();
                string info = infoTask?.Result.ToString();

                var flowsTask = DoricoRemote?.GetFlowsAsync(); flowsTask?.Wait();
                var layoutsTask = DoricoRemote?.GetLayoutsAsync(); layoutsTask?.Wait();

                var statusTask = DoricoRemote?.GetStatusAsync(); statusTask?.Wait();

                // Layout options are requested with the argument 0.
                var layoutOpt = DoricoRemote?.GetLayoutOptionsAsync(0); layoutOpt?.Wait();

                var libCollections = DoricoRemote?.GetLibraryCollectionsAsync(); libCollections?.Wait();
                var playbackTechniques = DoricoRemote?.GetPlaybackTechniquesAsync(); playbackTechniques?.Wait();
                var properties = DoricoRemote?.GetPropertiesAsync(); properties?.Wait();
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.WARN, $"DoricoController:GetDoricoFlows [Exception: {ex}]");
            }
        }
        #endregion

        #region PropertyInspector Support
        /// <summary>
        /// Exact, case-sensitive match on Name that returns the first hit; null when the list is
        /// not loaded or the name is empty.
        /// </summary>
        internal CommandInfo GetDoricoCommand(string name)
        {
            if (commands == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            return commands?.FirstOrDefault(c => c.Name == name);
        }

        internal List<DisplayItem> GetLevel1()
        {
            // Each entry uses the folder path as both id and label; the list is empty until
            // commands are loaded.
            List<DisplayItem> result = new List<DisplayItem>();

            if (commands != null)
            {
                foreach (var lvl in commands.OrganizedItems.ChildNodes)
                {
                    result.Add(new DisplayItem(lvl.Path, lvl.Path, ""));
                }
            }

            return result;
        }

        internal List<DisplayItem> GetLevel2(string lvl1)
        {
            List<DisplayItem> result = new List<DisplayItem>();

            if (commands != null)
            {
                // An unknown level-1 path gives an empty list rather than an error.
                var lvl1Node = commands.OrganizedItems?.ChildNodes?.FirstOrDefault(x => x.Path == lvl1);

                if (lvl1Node == null) return result;

                // Make sub-folders intermixed with commands 
                foreach (var lvl2 in lvl1Node.ChildNodes)
                {
                    result.Add(new DisplayItem(lvl2.Path, lvl2.Path, ""));
                }

                foreach (var lvl2 in lvl1Node.Values)
                {
                    result.Add(new DisplayItem(lvl2.Name, GetDisplayName(lvl2), ""));
                }

            }

            return result;
        }

        /// <summary>
        /// Lists only the commands of the second-level folder; folders nested deeper than that are
        /// not shown.
        /// </summary>
        internal List<DisplayItem> GetLevel3(string lvl1, string lvl2)
        {
            List<DisplayItem> result = new List<DisplayItem>();

            if (commands != null)
            {
                var lvl1Node = commands.OrganizedItems?.ChildNodes?.FirstOrDefault(x => x.Path == lvl1);

                if (lvl1Node == null) return result;

                var lvl2Node = lvl1Node.ChildNodes?.FirstOrDefault(x => x.Path == lvl2);

                if (lvl2Node == null) return result;

                foreach (var lvl3 in lvl2Node.Values)
                {
                    result.Add(new DisplayItem(lvl3.Name, GetDisplayName(lvl3), ""));
                }

            }

            return result;
        }

        internal void GetItem(string name, out bool isEndnode, out List<string> required, out List<string> optional)
        {
            try
            {
                // isEndnode true means the name is a command with parameters. A folder name or
                // unknown name gives false with empty lists, and any exception from the lookup is
                // handled the same way.
                var item = commands?[name];
                if (item != null)
                {
                    isEndnode = true;
                    required = item.RequiredParameters.ToList();
                    optional = item.OptionalParameters.ToList();
                }
                else
                {
                    isEndnode = false;
                    required = [];
                    optional = [];
                }
            }
            catch
            {
                isEndnode = false;
                required = [];
                optional = [];
            }
        }

        /// <summary>
        /// Prefers Dorico's display name. Without one it drops everything up to the first dot and
        /// splits the rest at camel case, so "Edit.SelectAll" becomes "SelectAll" and then "Select
        /// All". A name starting with a dot keeps the dot.
        /// </summary>
        private string GetDisplayName(CommandInfo command)
        {
            var displayName = command.DisplayName;

            if (displayName == null)
            {
                string name = command.Name;

                int dotPosition = name.IndexOf('.');
                if (dotPosition > 0)
                {
                    name = name.Substring(dotPosition + 1);
                }

                // Separate by CamelCase
                displayName = SeparateByCamelCase(name);
            }

            return displayName;
        }

        private string SeparateByCamelCase(string text, char splitChar = ' ')
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (i > 0 && char.IsUpper(c) &&
                    (char.IsLower(text[i - 1]) || (i + 1 < text.Length && char.IsLower(text[i + 1]))))
                {
                    result.Append(splitChar);
                }
                result.Append(c);
            }

            return result.ToString();
        }

        #endregion

        #region Action Support

        /// <summary>
        /// idx is only used to prefix error messages, so the user can tell which of several
        /// configured commands failed. Returns true only when Dorico answers "kOK".
        /// </summary>
        internal bool SendCommand(string command, int idx, out string message)
        {
            message = string.Empty;

            try
            {
                // Only the socket flag is checked, not the session token that IsConnected also
                // needs.
                if (DoricoRemote?.IsConnected ?? false)
                {
                    var sendTask = DoricoRemote?.SendRequestAsync(new Command(command));
                    sendTask?.Wait();

                    var response = sendTask?.Result as Response;
                    if (response.Code == "kOK")
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:SendCommand [Command '{command}' successfully sent]");
                        return true;
                    }
                    // Any other response code gives false, with Dorico's own message for the user.
                    message = $"Command {idx} => {response.Message}";
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"DoricoController:SendCommand [Failed to send command '{command}': {response.Code}, IsConnected={DoricoRemote?.IsConnected}]");
                    return false;
                }
                else message = "Not connected to Dorico";
            }
            catch (AggregateException ex) when (ex.InnerException is DoricoException<Response> innerDoricoException)
            {
                // Dorico's error text is passed on in message; every failure path falls through to
                // return false.
                message = $"Command {idx} => {innerDoricoException.Message}";

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:SendCommand [DoricoException.Response: {innerDoricoException}, IsConnected={DoricoRemote?.IsConnected}]");
            }
            catch (AggregateException ex) when (ex.InnerException is DoricoException innerDoricoException)
            {
                message = $"Command {idx} => {innerDoricoException.Message}";
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:SendCommand [DoricoException: {innerDoricoException.Message}, IsConnected={DoricoRemote?.IsConnected}]");
            }
            catch (Exception ex)
            {
                message = $"Command {idx} => Failed to send command to Dorico";
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"DoricoController:SendCommand [Exception: {ex}, IsConnected={DoricoRemote?.IsConnected}]");
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Disconnects only while the socket is open and logs whether Dorico confirmed it. Then it
        /// disposes the container and ignores errors, so it can be called again.
        /// </summary>
        internal void Disconnect()
        {
            try
            {
                if (DoricoRemote?.IsConnected ?? false)
                {
                    var discTask = DoricoRemote?.DisconnectAsync();
                    discTask?.Wait();
                    if (discTask?.Result ?? false)
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"DoricoController:Disconnect [Successfully disconnected]");
                    }
                    else
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.WARN, $"DoricoController:Disconnect [Failed to disconnect]");
                    }
                }
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"DoricoController:Disconnect [Exception: {ex}]");
            }
            try
            {
                serviceProvider?.Dispose();
            }
            catch (Exception)
            {
                // Not so serious - just try dispose it
            }
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Cancelling first stops the connection loop at its next wait. disposedValue
                    // makes any later call do nothing.
                    connectionToken?.Cancel();
                    connectionToken?.Dispose();
                    connectionContinue?.Dispose();
                    serviceProvider?.Dispose();
                    Disconnect();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
