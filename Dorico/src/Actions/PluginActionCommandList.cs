/*
 * A Stream Deck key action that sends a user-defined list of Dorico commands when pressed, and
 * feeds a property inspector panel that helps build that list. Settings arrive in the constructor,
 * are migrated, and are then edited through ReceivedSettings and SendToPlugin messages from the
 * panel. Panel contents are rebuilt by the Prepare methods from the Dorico controller and the log
 * controller singletons, then pushed with SendToPI or saved with SaveSettings. A key press walks
 * the command list in order, pausing on "wait" entries, stopping after the first failed send, and
 * reports the outcome as HTML status text. Dorico connection changes and log file changes push
 * fresh state to the panel while it is open.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Payloads;
using BarRaider.SdTools.Wrappers;
using DoricoNet.Responses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;
using StreamDeckTools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dorico.Actions
{
    /// <summary>
    /// One instance per placed key; every Stream Deck event handler first checks that the event's
    /// context matches this instance's ContextId, because the connection events are shared.
    /// </summary>
    [PluginActionId("se.torrenia.dorico.commandlist")]
    public class PluginActionCommandList : KeypadBase
    {
        /// <summary>
        /// Per-key settings; also the object serialized whole to the property inspector, so its
        /// HTML fields double as panel content.
        /// </summary>
        private PluginSettings settings;
        /// <summary>
        /// Set true by any SendToPlugin or ReceivedSettings for this context and false when the
        /// panel disappears; gates every push to the panel.
        /// </summary>
        private bool IsVisibleInPropertyInspector = false;
        private string CurrentVersion;
        /// <summary>
        /// Row and Column stay -1 for keys placed in a multi-action, which have no coordinates.
        /// </summary>
        private int Row;
        private int Column;
        /// <summary>
        /// Human-readable location used only in log lines.
        /// </summary>
        private string position;
        private bool IsInMultiAction;
        /// <summary>
        /// True while the constructor runs, so a "propertyInspectorPresent" message arriving in
        /// that window is ignored.
        /// </summary>
        private bool ConstructorRunning;
        /// <summary>
        /// Re-entry guard for KeyPressed: a second press while a send loop is running returns at
        /// once.
        /// </summary>
        private bool isSending = false;
        private const string statusMessage = "If anything goes wrong when a command is sent to Dorico,<br/> a message will be displayed here.";
        private bool doricoIsConnected = false;
        private bool DynamicContentRemoved = false;
        /// <summary>
        /// Last connection message shown, used with doricoIsConnected to drop repeated connection
        /// events.
        /// </summary>
        private string lastMsg;
        private bool ignoreReceivedSettings;

        /// <summary>
        /// Settings payload shared with the panel; JSON names are kept short, and the attributes
        /// mark which members the settings handler and ContentSaver treat specially when saving.
        /// </summary>
        private class PluginSettings : SettingsHandler
        {
            public static PluginSettings CreateDefaultSettings()
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:PluginSettings");
                return new PluginSettings()
                {
                    SelectedTab = "tab1"
                };
            }

            /// <summary>
            /// Commands read from the Dorico log by LogController, with the current choice in
            /// selectedCommand.
            /// </summary>
            [DoNotSave]
            [JsonProperty(PropertyName = "l1")] // Commands
            public List<Dorico.PropertyInspector.DisplayItem> doricoCommands { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sl1")] // Selected command
            public string selectedCommand { get; set; }

            /// <summary>
            /// Three-level browser of Dorico commands: each level list is filled from the selection
            /// one level up.
            /// </summary>
            [DoNotSave]
            [JsonProperty(PropertyName = "l2")] // Level 1
            public List<Dorico.PropertyInspector.DisplayItem> doricoLevel1 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sl2")] // Selected level 1
            public string selectedLevel1 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "l3")] // Level 2
            public List<Dorico.PropertyInspector.DisplayItem> doricoLevel2 { get; set; }

            [CanBeEmpty]
            [DoNotSave]
            [JsonProperty(PropertyName = "sl3")] // Selected level 2
            public string selectedLevel2 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "l4")] // Level 3
            public List<Dorico.PropertyInspector.DisplayItem> doricoLevel3 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sl4")] // Selected level 3
            public string selectedLevel3 { get; set; }

            /// <summary>
            /// HTML table of the selected command's required and optional parameters, built by
            /// PrepareParameters.
            /// </summary>
            [CanBeEmpty]
            [DoNotSave]
            [JsonProperty(PropertyName = "param")] // Parameters
            public string Parameters { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "em")]
            public string statusMessage { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "pa")]
            public string connectionState { get; set; }

            /// <summary>
            /// The commands sent on a key press, one per entry; entries like "wait 500" pause
            /// instead of sending.
            /// </summary>
            [DelayedSave]
            [JsonProperty(PropertyName = "cmd")] // Command
            public List<string> Commands { get; set; } = new List<string>();

            /// <summary>
            /// Legacy newline-separated command text; MigrateSettings moves it into Commands and
            /// blanks it.
            /// </summary>
            [JsonProperty(PropertyName = "xt")] // txt - old property - kept for backwards compatibility
            public string commandText { get; set; }

            [JsonProperty(PropertyName = "el")] // Enable logging
            public bool enableLogging { get; set; }

            /// <summary>
            /// Name of a page the panel should pop up; set only for a single send or save and
            /// cleared straight after.
            /// </summary>
            [DoNotSave]
            [JsonProperty(PropertyName = "spw")]
            public string showPopupWindow { get; set; }

            /// <summary>
            /// HTML shown in the panel for the log upload; the raw ID itself lives in the global
            /// settings.
            /// </summary>
            [DoNotSave]
            [JsonProperty(PropertyName = "id")]
            public string LogID { get; set; }

            /// <summary>
            /// When set, a fully successful send also shows the key's OK mark.
            /// </summary>
            [JsonProperty(PropertyName = "ssob")]
            public bool enableSendStatusOnButton { get; set; }

            /// <summary>
            /// When set, GetSelectedCommand appends optional parameters as well as required ones.
            /// </summary>
            [JsonProperty(PropertyName = "iop")]
            public bool includeOptionalParameters { get; set; }

            [CanBeEmpty]
            [JsonProperty(PropertyName = "stab")]
            public string SelectedTab { get; set; }
        }

        #region Private Methods
        /// <summary>
        /// Reads position and settings from the initial payload; on any exception it logs and still
        /// clears ConstructorRunning, leaving whatever state was set before the failure.
        /// </summary>
        public PluginActionCommandList(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;
                CurrentVersion = payload.DeviceInfo.Plugin.Version;
                MyLogger.LogFirstStart(payload, "Dorico");
                IsInMultiAction = payload.IsInMultiAction;
                if (IsInMultiAction)
                {
                    // Multi-action payload coordinates are not used, so -1 marks "no position".
                    Row = -1; Column = -1;
                }
                else
                {
                    Row = payload.Coordinates.Row;
                    Column = payload.Coordinates.Column;
                }

                position = payload.IsInMultiAction ? "IsInMultiAction" : "Row:" + payload.Coordinates.Row.ToString() + ", Column:" + payload.Coordinates.Column.ToString();
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:Constructor start [{connection.ContextId} " + position);
                var globalTimer = new Stopwatch();
                globalTimer.Start();
                GlobalSettings.Initialize(connection);
                Dorico.LogController.Instance.Initialize();
                // A null or empty settings object means a newly placed key, so defaults are
                // created; otherwise stored settings are deserialized and GlobalSettings is told
                // that configured keys exist.
                if ((payload.Settings == null) || (payload.Settings.Count == 0))
                {
                    settings = PluginSettings.CreateDefaultSettings();
                    settings.contextId = connection.ContextId;
                    // If global settings have not arrived yet, GlobalSettingsChanged is hooked to
                    // run once later; otherwise it runs now.
                    if (!GlobalSettings.IsReceived)
                        GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;
                    else
                        GlobalSettingsChanged(false);
                }
                else
                {
                    settings = payload.Settings.ToObject<PluginSettings>();
                    settings.contextId = connection.ContextId;
                    GlobalSettings.SetExistingButtonsPresent();
                }
                // Migration runs after either branch so both new and loaded settings end with a
                // non-empty Commands list and a tab.
                MigrateSettings();
                // Popup and status text are cleared so nothing from a previous session is shown
                // again.
                settings.showPopupWindow = string.Empty;
                settings.statusMessage = string.Empty;

                AttachToStreamDeckEvents();
                AttachToDoricoEvents();
                globalTimer.Stop();
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:Constructor end [{connection.ContextId} {position} Elapsed:{globalTimer.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture) + " ms"}]");
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, $"CommandList:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");
            }
            ConstructorRunning = false;
        }

        /// <summary>
        /// Converts the legacy text to a list, guarantees at least one entry, and defaults the tab.
        /// Example: commandText "A\r\nB\r\n" becomes Commands ["A","B"] because empty pieces are
        /// dropped.
        /// </summary>
        private void MigrateSettings()
        {
            if ((settings.Commands == null || settings.Commands.Count == 0) && !string.IsNullOrEmpty(settings.commandText))
            {
                settings.Commands = (settings.commandText?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))?.ToList() ?? new List<string>();
                settings.commandText = string.Empty;
            }

            // A single empty entry is kept so the panel has one editable row; AddCommand later
            // fills that empty slot first.
            if (settings.Commands == null || settings.Commands.Count == 0)
            {
                settings.Commands = new List<string> { string.Empty };
            }
            
            if (string.IsNullOrEmpty(settings.SelectedTab))
            {
                settings.SelectedTab = "tab1";
            }
        }

        /// <summary>
        /// Detaching first makes repeated attach calls leave one subscription per handler, not
        /// duplicates.
        /// </summary>
        private void AttachToStreamDeckEvents()
        {
            DetachFromStreamDeckEvents();

            Connection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
        }
        private void DetachFromStreamDeckEvents()
        {
            Connection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
        }

        /// <summary>
        /// One-shot handler: it only unsubscribes itself, so it runs at most once per subscription.
        /// </summary>
        private void GlobalSettingsChanged(bool constructorcall = false)
        {
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
        }

        /// <summary>
        /// Rebuilds connectionState as two HTML lines, the Dorico log folder status and the Dorico
        /// connection status, and wraps msg as the status message. Pass sendToPI false when the
        /// caller pushes the settings itself afterwards.
        /// </summary>
        private void ShowState(string msg, bool sendToPI = true)
        {
            var folder = (SingletonBase<DoricoFolder>.Instance.IsFound ? $"Reading the Dorico log in folder '{Path.GetFileName(SingletonBase<DoricoFolder>.Instance.Path)}'." : "Dorico folder not found.");
            var state = SingletonBase<DoricoFolder>.Instance.IsFound ? (OK(folder)) : (Fail(folder));
            var doricoState = (doricoIsConnected ? OK($"Connected to {Dorico.DoricoController.Instance.Version}") : Fail("Not connected to Dorico."));
            // Reconnecting overrides both connected and not connected with a spinner line.
            if (Dorico.DoricoController.Instance.IsReConnecting)
                doricoState = (Process("Reconnecting to Dorico"));
            settings.connectionState = state + "<br/>" + doricoState;
            settings.statusMessage = string.IsNullOrEmpty(msg) ? string.Empty : Highlight(msg);
            if (sendToPI && IsVisibleInPropertyInspector)
                _ = SendToPI();
        }

        /// <summary>
        /// Each HTML helper below returns an empty string for null or empty input, so an empty
        /// message never leaves a stray icon or span in the panel.
        /// </summary>
        private string Dimmed(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            else
                return $"<span class='ts-dimmed'>{text}</span>";
        }
        private string Highlight(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            else
                return $"<span class='ts-highlight'>{text}</span>";
        }
        private string OK(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            else
                return $"<img src=\"../Images/ok.svg\" style=\"width:12px;height:12px;margin-right:6px;vertical-align:-2px;\" alt=\"\"/><span class='ts-greenlight'>{text}</span>";
        }
        private string Fail(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            else
                return $"<img src=\"../Images/fail.svg\" style=\"width:12px;height:12px;margin-right:6px;vertical-align:-2px;\" alt=\"\"/><span class='ts-highlight'>{text}</span>";
        }
        private string Process(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            else
                return $"<img src=\"../Images/spinner.svg\" style=\"width:12px;height:12px;margin-right:6px;vertical-align:-2px;\" alt=\"\"/><span class='ts-dimmed'>{text}</span>";
        }
        private string Greenlight(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            else
                return $"<span class='ts-greenlight'>{text}</span>";
        }

        #endregion

        #region Event's to StreamDeck
        /// <summary>
        /// Each property of the payload is one panel request, handled in order; most are matched on
        /// the property name, but the presence messages are matched on the value.
        /// </summary>
        private void streamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            if (e.Event != null && e.Event.Context != null && Connection != null && e.Event.Context == Connection.ContextId)
            {
                var payload = e.Event.Payload;
                IsVisibleInPropertyInspector = true;
                var jTokens = payload.Children().ToList();
                foreach (var jToken in jTokens)
                {
                    var prop = (JProperty)jToken;
                    var name = prop.Name;
                    var val = prop.Value.ToObject<string>();
                    if (name == "ViewLog")
                    {
                        MyLogger.OpenLogFile();
                    }
                    else if (name == "ClearLog")
                    {
                        MyLogger.ClearLogFile();
                    }
                    else if (name == "UploadLog")
                    {
                        // Blocks this event handler until the upload, including its progress
                        // updates, is done.
                        UploadLogFileAsync().Wait();
                    }
                    else if (name == "ok")
                    {
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        _ = SendToPI();
                    }
                    else if (name == "LogFileInformation")
                    {
                        // SaveSettings serializes the settings before returning, so the popup name
                        // reaches the panel in that save and is then cleared for later saves.
                        settings.showPopupWindow = "LogFileInformation.html";
                        _ = SaveSettings();
                        settings.showPopupWindow = string.Empty; // One time showing
                    }
                    else if (name == "Copy")
                    {
                        switch (val)
                        {
                            case "id":
                                // Copies the raw ID from global settings rather than the HTML
                                // stored in settings.LogID.
                                TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                                break;
                            case "l2cb":
                                TextCopy.ClipboardService.SetText(string.Join(Environment.NewLine, settings.Commands));
                                break;
                        }
                    }
                    else if (name == "copyToList")
                    {
                        AddCommand(settings.selectedCommand);
                    }
                    else if (name == "copyToList2")
                    {
                        // The built text starts with a newline, which AddCommand trims away.
                        AddCommand(GetSelectedCommand());
                    }
                    else if (name == "recon")
                    {
                        // The reconnecting flag is set before ShowState so the panel shows the
                        // spinner line before Reset runs.
                        DoricoController.Instance.IsReConnecting = true;
                        ShowState(string.Empty);
                        DoricoController.Instance.Reset();
                    }
                    else if (name == "CB2List")
                    {
                        // Splits on Environment.NewLine only; an empty clipboard yields a list
                        // holding one empty string.
                        settings.Commands = (TextCopy.ClipboardService.GetText() ?? string.Empty).Split(Environment.NewLine).ToList();
                        SaveSettings();
                    }
                    else if (name == "Tab")
                    {
                        // Only kept in memory; it is written out with the next save.
                        settings.SelectedTab = val;
                    }
                    else if (val == "propertyInspectorPresent")
                    {
                        // Preparation needs settings and global settings, and must wait for the
                        // constructor to finish. It attaches to the log controller so log changes
                        // refresh the panel while open, then saves, which also pushes to the
                        // visible panel.
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:OnSendToPlugin [{Connection?.ContextId} propertyInspectorPresent]");
                            settings.showPopupWindow = string.Empty; // One time show
                            AttachToLogController();
                            PrepareThings();
                            SaveSettings();
                        }
                    }
                    else if (val == "propertyInspectorConnected")
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:OnSendToPlugin [{Connection?.ContextId} propertyInspectorConnected]");
                    }
                    else
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"CommandList:OnSendToPlugin [{Connection?.ContextId} Unknown SendToPlugin command: {name}={val}]");
                    }
                }
            }
        }

        /// <summary>
        /// Trims the text and ignores empty input; otherwise it replaces the first empty entry or
        /// appends, then saves. Only exact empty strings count as free slots, not whitespace-only
        /// ones.
        /// </summary>
        private void AddCommand(string? selectedCommand)
        {
            selectedCommand = selectedCommand?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(selectedCommand))
                return;

            settings.Commands ??= new List<string>();
            var index = settings.Commands.FindIndex(x => x.Equals(string.Empty, StringComparison.OrdinalIgnoreCase));
            if(index >= 0)
            {
                settings.Commands[index] = selectedCommand;
            } 
            else
            {
                settings.Commands.Add(selectedCommand);
            }
            ignoreReceivedSettings = true;
            SaveSettings();
            ignoreReceivedSettings = false;
        }

        /// <summary>
        /// Builds a query-style line for the command chosen in the browser, using the level-3
        /// selection when level 3 has entries and level 2 otherwise. Example: name "X" with
        /// required "a" and optional "b", optional included, gives
        /// "X?a=&lt;value&gt;&amp;b=&lt;value&gt;" after a leading newline. The first parameter
        /// gets "?", later ones "&amp;"; returns empty when the controller has no such command.
        /// </summary>
        private string GetSelectedCommand()
        {
            CommandInfo ci = Dorico.DoricoController.Instance.GetDoricoCommand(settings.doricoLevel3.Count > 0 ? settings.selectedLevel3 : settings.selectedLevel2);
            if (ci == null)
                return string.Empty;
            var sb = new StringBuilder();
            sb.Append(Environment.NewLine).Append(ci.Name);
            string separator = "?";
            if (ci.RequiredParameters.Count() > 0)
            {
                foreach (var param in ci.RequiredParameters)
                {
                    sb.Append(separator).Append(param).Append("=").Append($"<value>");
                    separator = "&";
                }
            }
            if (settings.includeOptionalParameters)
            {
                if (ci.OptionalParameters.Count() > 0)
                {
                    foreach (var param in ci.OptionalParameters)
                    {
                        sb.Append(separator).Append(param).Append("=").Append($"<value>");
                        separator = "&";
                    }
                }
            }
            return sb.ToString().TrimEnd('&');
        }

        /// <summary>
        /// Shows an uploading message with a spinner, then a background loop appends a dot and
        /// re-sends every 2.5 s until the upload finishes.
        /// </summary>
        private async Task UploadLogFileAsync()
        {
            string spinner = "<img src=\"../Images/VZvw.gif\" style=\"width:20px; height:20px;margin-bottom:-5px; margin-left:10px;\" />";
            string text = "&nbsp;Uploading log file, please wait...";
            settings.LogID = $"<span class='ts-highlight2'>{spinner}{text}</span>";
            await SendToPI();

            var cts = new CancellationTokenSource();
            var dotTask = Task.Run(async () =>
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    await Task.Delay(2500, cts.Token);
                    text += ".";
                    settings.LogID = $"<span class='ts-highlight2'>{spinner}{text}</span>";
                    await SendToPI();
                }
            }, cts.Token);

            // The dot task runs beside this await, so both may write settings.LogID and call
            // SendToPI.
            UploadResult? uploadResult = await FileStorage.UploadLogFileHttpAsync(Connection.ContextId);

            // stop the animation, and let a dot that is being shown finish before the result
            cts.Cancel();
            // Awaiting lets an in-progress dot update finish before the result overwrites LogID;
            // the cancellation thrown by Task.Delay is expected and swallowed.
            try { await dotTask; } catch (OperationCanceledException) { }

            // On success the ID is shown, stored in global settings and written to the global
            // settings file; on failure only the message is shown.
            if (uploadResult.Success)
            {
                settings.LogID = $"<span class='ts-highlight2'>Upload complete, Log ID:</span><br/><span class='ts-highlight4'>{uploadResult.ID}</span>";
                GlobalSettings.globalSettings.LogID = uploadResult.ID;
                // present final message
                await SendToPI();
                await SaveGlobalSettings();
            }
            else
            {
                settings.LogID = $"<a class='ts-highlight2'>{uploadResult.Message}</a>";
                await SendToPI();
            }
        }

        /// <summary>
        /// Stops panel pushes and log callbacks for this key, then writes any save that was
        /// deferred while the panel was open.
        /// </summary>
        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<PropertyInspectorDidDisappear> e)
        {
            if (e.Event != null && e.Event.Context != null && Connection != null && e.Event.Context == Connection.ContextId)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:OnPIDidDisappear [{Connection?.ContextId}]");
                IsVisibleInPropertyInspector = false;
                DetachFromLogController();
                if (settings.pendingSave)
                    _ = SaveSettings();
            }
        }

        /// <summary>
        /// Callback registered with the log controller; rebuilds all dropdowns from the changed log
        /// and pushes them.
        /// </summary>
        private void LogFileChanged()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:LogFileChanged [{Connection.ContextId}]");
            PrepareDropDowns();
            _ = SendToPI();
        }

        private void PrepareThings()
        {
            // The popup name is set only for this preparation, sent to the panel when there is
            // news, and cleared at the end so news is shown once.
            settings.showPopupWindow = GlobalSettings.NewsToDisplay(CurrentVersion, Connection);
            // false because this method, or the save its caller makes next, pushes the settings.
            ShowState(string.Empty, false);
            PrepareDropDowns();
            PrepareLoggingCheckbox();
            if (!string.IsNullOrEmpty(settings.showPopupWindow)) _ = SendToPI();
            settings.showPopupWindow = string.Empty; // One time show!
        }

        #endregion
        #region Event's to and from Dorico
        /// <summary>
        /// Sends each non-blank command in order, blocking the calling thread for the whole run
        /// including waits. Error texts from the controller are collected; the first failure stops
        /// the loop before the next entry. The result is shown as status text, with an alert on the
        /// key on failure or an optional OK mark on success.
        /// </summary>
        public override void KeyPressed(KeyPayload payload)
        {
            try
            {
                if (isSending)
                    return;

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:KeyPressed [{Connection.ContextId}]");
                // With no non-blank command the key only alerts and reports in the panel.
                if (settings.Commands == null || !settings.Commands.Any(s => !string.IsNullOrWhiteSpace(s)))
                {
                    settings.statusMessage = Fail("No commands to send to Dorico have been defined.");
                    if (IsVisibleInPropertyInspector)
                        SendToPI();
                    Connection?.ShowAlert();
                    return;
                }

                var ok = true;
                isSending = true;
                var sb = new StringBuilder();
                for (int i = 0; i < settings.Commands.Count; i++)
                {
                    // ok is checked at the top of the next pass, so the cancel note is added only
                    // if entries remain after a failure.
                    if (!ok)
                    {
                        sb.AppendLine("Command sending has been canceled.");
                        break;
                    }
                    var item = settings.Commands[i];
                    if (string.IsNullOrWhiteSpace(item))
                        continue;
                    // The number shown is the list position counting blank entries, so it matches
                    // the row in the panel.
                    ShowState(Process($"Sending command {i+1}..."));
                    if (item.ToLower().StartsWith("wait"))
                    {
                        // Space and dot both split, and exactly two pieces with an integer second
                        // piece cause a sleep. Example: "wait 250" and "Wait.250" sleep 250 ms,
                        // while "wait 1.5" gives three pieces and is skipped without waiting; wait
                        // entries are never sent.
                        var split = item.Split(" .".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        if(split.Length == 2 )
                        {
                            if(int.TryParse(split[1], out int milliseconds))
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:KeyPressed [{Connection.ContextId} Waiting {milliseconds} ms]");
                                Thread.Sleep(milliseconds);
                            }
                        }
                        continue;
                    }
                    // &= keeps ok false once any send fails.
                    ok &= DoricoController.Instance.SendCommand(item, i +1, out var errorMessageFromCommand);
                    if (!string.IsNullOrEmpty(errorMessageFromCommand))
                    {
                         sb.AppendLine(errorMessageFromCommand);
                    }
                }

                var msg = sb.ToString();
                // Collected error texts replace the generic message; when none were returned, the
                // generic message follows ok.
                if (string.IsNullOrEmpty(msg))
                {
                    msg = ok ? OK("All commands were successfully sent to Dorico.") : Fail("Failed to send Dorico commands.");
                }
                else
                {
                    msg = Fail(msg);
                }
                ShowState(msg);
                if (!ok)
                    Connection?.ShowAlert();
                else
                {
                    if (settings.enableSendStatusOnButton)
                        Connection?.ShowOk();
                }
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"CommandList:KeyPressed [{Connection.ContextId} Exception when sending: {ex}]");
            }
            // Reached after success, early exit from the loop, or exception, so the key accepts
            // presses again; the early return at the start skips it.
            isSending = false;
        }
        public override void KeyReleased(KeyPayload payload) { }

        public override void OnTick() { }

        /// <summary>
        /// Applies only properties that differ from the current settings. Array values are compared
        /// as joined text and only "cmd" replaces Commands, other arrays are skipped; scalars go
        /// through HandleSetting. After any change the dropdowns are rebuilt and, unless the save
        /// is deferred, settings are saved.
        /// </summary>
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            settings.showPopupWindow = string.Empty;
            IsVisibleInPropertyInspector = true;

            var changes = settings.EnumerateChangedProperties(payload.Settings);
            if (changes.Count == 0)
                return;

            foreach (var prop in changes)
            {
                var name = prop.Name;
                if (prop.Value != null && prop.Value.Type == JTokenType.Array)
                {
                    // it is a list
                    string currentCommands = string.Join("¤", settings.Commands);
                    string changedCommands = string.Join("¤", prop.Value.ToObject<List<string>>() ?? new List<string>());
                    if (name == "cmd" && changedCommands != currentCommands)
                    {
                        settings.Commands = prop.Value.ToObject<List<string>>() ?? new List<string>();
                    }
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:ReceivedSettings [{Connection.ContextId} Commands - '{currentCommands}' => '{changedCommands}']");
                    continue;
                }
                // A null value is applied as an empty string.
                var val = prop.Value?.ToObject<string>() ?? string.Empty;
                switch (name)
                {
                    case "el": //enableLogging
                        // The log trigger file is created or deleted only when HandleSetting
                        // reports the value was applied.
                        if (settings.HandleSetting(name, val, out _))
                        {
                            if (settings.enableLogging)
                                MyLogger.CreateLogTriggerFile();
                            else
                                MyLogger.DeleteLogTriggerFile();
                        }
                        break;
                    default:
                        settings.HandleSetting(name, val, out _);
                        break;
                }
            }
            if (settings.ChangeMade)
            {
                PrepareDropDowns();
                if (!settings.delayedSave)
                    SaveSettings();
            }
        }

        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
        }
        #endregion

        #region Helper
        /// <summary>
        /// Order matters: each level list is built from the selection made by the step before, and
        /// PrepareParameters may run several times, with the last run setting what the panel shows.
        /// </summary>
        private void PrepareDropDowns()
        {
            PrepareCommandDropdown();
            PrepareLevel1Dropdown();
            PrepareLevel2Dropdown();
            PrepareLevel3Dropdown();
        }

        /// <summary>
        /// Null becomes an empty string before encoding.
        /// </summary>
        internal static string HtmlEncode(string s) => WebUtility.HtmlEncode(s ?? string.Empty);
        /// <summary>
        /// Sets Parameters to a two-row HTML table, required then optional, with each name
        /// HTML-encoded and "(none)" when a list is null or empty; an unknown command clears it.
        /// </summary>
        private void PrepareParameters(string name)
        {
            CommandInfo ci = Dorico.DoricoController.Instance.GetDoricoCommand(name);
            if (ci == null)
                settings.Parameters = string.Empty;
            else
            {
                var req = ci.RequiredParameters?.Any() == true ? string.Join(",<wbr/> ", ci.RequiredParameters.Select(p => $"<span class=\"ts-param\">{HtmlEncode(p)}</span>"))
                                          : "<span class=\"ts-param-none\">(none)</span>";
                var opt = ci.OptionalParameters?.Any() == true ? string.Join(",<wbr/> ", ci.OptionalParameters.Select(p => $"<span class=\"ts-param\">{HtmlEncode(p)}</span>"))
                                          : "<span class=\"ts-param-none\">(none)</span>";

                settings.Parameters =
                    $"<div class=\"ts-params\" lang=\"sv\">" +
                    $"<div class=\"ts-params-row\">" +
                    $"<div class=\"ts-params-title\">Required:</div>" +
                    $"<div class=\"ts-params-items\">{req}</div>" +
                    $"</div>" +
                    $"<div class=\"ts-params-row\">" +
                    $"<div class=\"ts-params-title\">Optional:</div>" +
                    $"<div class=\"ts-params-items\">{opt}</div>" +
                    $"</div>" +
                    $"</div>";
            }
        }


        /// <summary>
        /// An existing level-1 selection is kept even if it is no longer in the list; only an empty
        /// one is set to the first item.
        /// </summary>
        private void PrepareLevel1Dropdown()
        {
            settings.doricoLevel1 = Dorico.DoricoController.Instance.GetLevel1();
            if (settings.doricoLevel1.Count > 0)
            {
                if (string.IsNullOrEmpty(settings.selectedLevel1))
                {
                    settings.selectedLevel1 = settings.doricoLevel1[0].InternalName;
                }
            }
        }

        /// <summary>
        /// Level 2 is reset to its first item when the current choice is not in the list. When
        /// level 1 has no children its selection is cleared and parameters are shown for the
        /// level-1 item itself.
        /// </summary>
        private void PrepareLevel2Dropdown()
        {
            settings.doricoLevel2 = Dorico.DoricoController.Instance.GetLevel2(settings.selectedLevel1);
            if (settings.doricoLevel2.Count > 0)
            {
                    if( !settings.doricoLevel2.Any(x => x.InternalName == settings.selectedLevel2))
                        settings.selectedLevel2 = settings.doricoLevel2[0].InternalName;
            }
            else
            {
                settings.selectedLevel2 = string.Empty;
                PrepareParameters(settings.selectedLevel1);
            }
        }
        /// <summary>
        /// Like level 2: keeps a valid choice or takes the first, then shows parameters for level
        /// 3, or for level 2 when level 3 is empty.
        /// </summary>
        private void PrepareLevel3Dropdown()
        {
            settings.doricoLevel3 = Dorico.DoricoController.Instance.GetLevel3(settings.selectedLevel1, settings.selectedLevel2);
            if (settings.doricoLevel3.Count > 0)
            {
                if( !settings.doricoLevel3.Any( x => x.InternalName == settings.selectedLevel3))
                    settings.selectedLevel3 = settings.doricoLevel3[0].InternalName;
                PrepareParameters(settings.selectedLevel3);
            }
            else
            {
                settings.selectedLevel3 = string.Empty;
                PrepareParameters(settings.selectedLevel2);
            }
        }
        /// <summary>
        /// Like level 1, an existing choice is kept without checking it against the new list.
        /// </summary>
        private void PrepareCommandDropdown()
        {
            settings.doricoCommands = LogController.Instance.GetCommands();

            if (settings.doricoCommands.Count > 0)
            {
                if (string.IsNullOrEmpty(settings.selectedCommand))
                {
                    settings.selectedCommand = settings.doricoCommands[0].InternalName;
                }
            }
        }
        /// <summary>
        /// Mirrors the current logging state into the checkbox and shows the stored log ID.
        /// </summary>
        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = MyLogger.ShouldILog;
            settings.LogID = $"<span class='ts-highlight4'>{GlobalSettings.globalSettings.LogID}</span>";
        }
        #endregion
        #region DoricoController
        /// <summary>
        /// Takes the current state before subscribing so ShowState is correct before the first
        /// event arrives.
        /// </summary>
        private void AttachToDoricoEvents()
        {
            doricoIsConnected = DoricoController.Instance.IsConnected;
            DoricoController.Instance.ConnectionStateChangedEvent += OnConnectionStateChangedEvent;
        }

        private void DetachFromDoricoEvents()
        {
            DoricoController.Instance.ConnectionStateChangedEvent -= OnConnectionStateChangedEvent;
        }

        /// <summary>
        /// Registers LogFileChanged under this key's context; paired with DetachFromLogController
        /// when the panel closes and on dispose.
        /// </summary>
        private void AttachToLogController()
        {
            LogController.Instance.AttachToLogController(Connection?.ContextId, LogFileChanged);
        }
        private void DetachFromLogController()
        {
            Dorico.LogController.Instance.DetachFromLogController(Connection?.ContextId, LogFileChanged);
        }

        /// <summary>
        /// Updates the stored state, rebuilds the status text, and if the panel is open refreshes
        /// the dropdowns and pushes them.
        /// </summary>
        private void OnConnectionStateChangedEvent(bool isConnected, string msg)
        {
            // Repeats of the same message and state are dropped unless a reconnect is in progress,
            // so the reconnecting line is replaced by the outcome.
            if (!DoricoController.Instance.IsReConnecting && msg == lastMsg && isConnected == doricoIsConnected)
                return;
            doricoIsConnected = isConnected;
            lastMsg = msg;
            ShowState(msg, false);
            if (IsVisibleInPropertyInspector)
            {
                PrepareDropDowns();
                _ = SendToPI();
            }
        }
        #endregion
        #region SaveSettings and SendToPI
        /// <summary>
        /// ContentSaver takes out the dynamic members, the remaining settings are serialized into a
        /// JObject, and the removed content is put back at once. JObject.FromObject copies
        /// synchronously, so restoring before the write task completes does not affect what is
        /// stored. The returned task is the settings write; the panel push, when visible, is not
        /// awaited.
        /// </summary>
        private Task SaveSettings()
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:SaveSettings [{Connection.ContextId}]");
            try
            {
                DynamicContentRemoved = true;
                var removedItems = ContentSaver.SaveDynamicContent(typeof(PluginSettings), settings);
                var task = Connection.SetSettingsAsync(JObject.FromObject(settings));
                ContentSaver.RestoreDynamicContent(typeof(PluginSettings), settings, removedItems);
                if (IsVisibleInPropertyInspector)
                {
                    SendToPI();
                }
                return task;
            }
            finally
            {
                DynamicContentRemoved = false;
            }
        }
        /// <summary>
        /// Sends the full settings, including the panel-only lists and HTML, to this key's property
        /// inspector.
        /// </summary>
        private Task SendToPI()
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:SendToPI [{Connection.ContextId}]");
            return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
        }
        /// <summary>
        /// Writes the global settings file synchronously and returns an already completed task.
        /// </summary>
        private Task SaveGlobalSettings()
        {
            GlobalSettings.WriteGlobalSettingsFile(); 
            return Task.CompletedTask;
        }
        #endregion
        #region Misc
        public override void SecondActivation()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:SecondActivation [{Connection.ContextId}]");
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Removes every subscription this instance made so the shared controllers and connection
        /// stop calling into it after disposal.
        /// </summary>
        public override void Dispose()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CommandList:Dispose [{Connection.ContextId}]");
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;

            DetachFromLogController();
            DetachFromDoricoEvents();
            DetachFromStreamDeckEvents();
        }

        #endregion
    }

}
