/*
 * Binds a Stream Deck keypad action to a command picked through up to three cascading drop-down
 * levels, and sends that command through DoricoController when the key is pressed. The constructor
 * loads or creates the per-button PluginSettings and subscribes to property-inspector events on
 * the shared connection, and Dispose unsubscribes them. Whenever the inspector appears or settings
 * arrive, PrepareDropDowns rebuilds the level lists from the controller and corrects each
 * selection level by level. SaveSettings then stores the settings, while SendToPI pushes the whole
 * object, lists included, to the inspector. The three selectedLevel fields are the state shared by
 * the key press, the inspector handlers and the save path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dorico.PropertyInspector;
using StreamDeckLogger;

namespace Dorico.Actions
{
    /// <summary>
    /// Adds a command from the API.
    /// </summary>
    [PluginActionId("se.torrenia.dorico.command")]
    public class PluginActionCommand : KeypadBase
    {

        /// <summary>
        /// Contains the global settings saved.
        ///  </summary>
        private class PluginSettings
        {

            /// <summary>
            /// Used when the button arrives with no stored settings. Every property starts at its
            /// default, which means null lists and selections and false flags, and PrepareLevel1 to
            /// PrepareLevel3 fill in the selections later.
            /// </summary>
            public static PluginSettings CreateDefaultSettings()
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "Command:PluginSettings");
                return new PluginSettings();
            }

            /// <summary>
            /// The three Level lists are rebuilt from DoricoController each time the drop-downs are
            /// prepared. The DoNotSave marking sets them apart from the selections, which are the
            /// values ReceivedSettings reads back by their short keys.
            /// </summary>
            [DoNotSave]
            [JsonProperty(PropertyName = "l1")]
            public List<DisplayItem> Level1 { get; set; }

            /// <summary>
            /// The JSON names sl1, sl2, sl3, el and spw are the same keys ReceivedSettings switches
            /// on, so renaming one here needs the matching change there.
            /// </summary>
            [JsonProperty(PropertyName = "sl1")]
            public string selectedLevel1 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "l2")]
            public List<DisplayItem> Level2 { get; set; }

            [JsonProperty(PropertyName = "sl2")]
            public string selectedLevel2 { get; set; }


            [DoNotSave]
            [JsonProperty(PropertyName = "l3")]
            public List<DisplayItem> Level3 { get; set; }

            [JsonProperty(PropertyName = "sl3")]
            public string selectedLevel3 { get; set; }

            [JsonProperty(PropertyName = "el")]
            public bool enableLogging {  get; set; }

            /// <summary>
            /// Holds news text only between PrepareThings setting it and the SendToPI that follows.
            /// The constructor, ReceivedSettings and PrepareThings itself reset it to empty, so it
            /// is not stored or resent.
            /// </summary>
            [JsonProperty(PropertyName = "spw")]
            public string showPopupWindow { get; set; }

            /// <summary>
            /// Computed by PrepareLevel2 and PrepareLevel3 from whether the selected items have
            /// further levels, and sent to the inspector with the rest of the object.
            /// </summary>
            [JsonProperty(PropertyName = "shl2")]
            public bool showLevel2 { get; set; }

            [JsonProperty(PropertyName = "shl3")]
            public bool showLevel3 { get; set; }
        }

        #region Private Members

        private PluginSettings settings;

        /// <summary>
        /// Plugin version from the initial payload, passed to GlobalSettings.NewsToDisplay when the
        /// inspector is prepared.
        /// </summary>
        private string CurrentVersion;
        /// <summary>
        /// Set to -1 when the action sits in a multi-action; otherwise they hold the key's row and
        /// column.
        /// </summary>
        private int Row;
        private int Column;

        private string position;

        private bool IsInMultiAction = false;

        /// <summary>
        /// True only while the constructor body runs; the propertyInspectorPresent message is
        /// ignored during that time.
        /// </summary>
        private bool ConstructorRunning;

        /// <summary>
        /// Tells SaveSettings whether to also push settings to the inspector. It is set by the
        /// appearance and present messages and by ReceivedSettings, and cleared by
        /// propertyInspectorWillDisappear.
        /// </summary>
        private Boolean IsVisibleInPropertyInspector = false;

        /// <summary>
        /// Set when content is removed
        /// </summary>
        private Boolean DynamicContentRemoved = false;

        #endregion
        /// <summary>
        /// Constructor of the class
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="payload"></param>
        public PluginActionCommand(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                // Cleared after the try/catch, so an exception here still leaves it false.
                ConstructorRunning = true;
                CurrentVersion = payload.DeviceInfo.Plugin.Version;

                MyLogger.LogFirstStart(payload, "Midi");

                IsInMultiAction = payload.IsInMultiAction;
                if (IsInMultiAction)
                {
                    Row = -1;
                    Column = -1;
                }
                else
                {
                    Row = payload.Coordinates.Row;
                    Column = payload.Coordinates.Column;
                }

                // Coordinates are read only when the action is not in a multi-action, matching the
                // Row and Column choice above. The string is used only in log lines.
                position = payload.IsInMultiAction ? "IsInMultiAction" : "Row:" + payload.Coordinates.Row.ToString() + ", Column:" + payload.Coordinates.Column.ToString();
            
                if(MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "Command:Constructor start [" + connection.ContextId + " " + position);

                Stopwatch w = new Stopwatch();
                w.Start();

                // Initialize runs before the settings branch because both branches use
                // GlobalSettings state.
                GlobalSettings.Initialize(connection);

                // A new button with no stored settings gets defaults. If the global settings have
                // not arrived yet, GlobalSettingsChanged is subscribed to run when they do;
                // otherwise it runs at once. A button with stored settings deserializes them and
                // marks that existing buttons are present.
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    settings = PluginSettings.CreateDefaultSettings();
                    if (!GlobalSettings.IsReceived)
                        GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;
                    else
                        GlobalSettingsChanged();
                }
                else
                {
                    settings = payload.Settings.ToObject<PluginSettings>();
                    GlobalSettings.SetExistingButtonsPresent();
                }

                MigrateSettings();
                // Cleared so that a value stored with the button never appears in the first
                // SendToPI.
                settings.showPopupWindow = string.Empty;
                AddStreamDeckEvents();
                w.Stop();
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Command:Constructor end [{connection.ContextId} {LogSpec()} - {position} Elapsed:{w.Elapsed.TotalMilliseconds.ToString(System.Globalization.CultureInfo.CurrentCulture)} ms]");
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so the action object is still created; settings
                // stays null if the failure came before it was assigned.
                MyLogger.Log(TracingLevel.ERROR, $"Command:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");

            }
            ConstructorRunning = false;
        }
        
        #region StreamDeck events
        /// <summary>
        /// Migrate settings to new storage location and content.
        /// </summary>
        private void MigrateSettings()
        {
        }

        /// <summary>
        /// Adds the stream deck events.
        /// </summary>
        private void AddStreamDeckEvents()
        {
            // Removing first keeps the handlers from being attached twice, because removing a
            // handler that is not attached does nothing.
            RemoveStreamDeckEvents();
            Connection.OnPropertyInspectorDidAppear += StreamDeckConnection_OnPropertyInspectorDidAppear;
            Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
        }

        /// <summary>
        /// Removes stream deck events.
        /// </summary>
        private void RemoveStreamDeckEvents()
        {
            Connection.OnPropertyInspectorDidAppear -= StreamDeckConnection_OnPropertyInspectorDidAppear;
            Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
        }

        /// <summary>
        /// Global settings have changed
        /// </summary>
        /// <param name="constructorcall"></param>
        private void GlobalSettingsChanged(Boolean constructorcall = false)
        {
            // Unsubscribes itself, so when subscribed from the constructor it runs for the first
            // global settings event only.
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
        }




        /// <summary>
        /// The connection's events reach every button, so messages for other buttons are filtered
        /// out by context id. Each top-level payload property is tested first by its name (ViewLog,
        /// ok) and then by its string value.
        /// </summary>
        private void streamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "Command:OnSendToPlugin [" + Connection?.ContextId);

                List<JToken> jTokens = e.Event.Payload.Children().ToList();
                foreach (JToken jToken in jTokens)
                {
                    // The cast assumes the payload is a JSON object, whose children are all
                    // JProperty tokens.
                    JProperty property = (JProperty)jToken;
                    string name = property.Name;
                    String value = property.Value.ToObject<String>();

                    if (name == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        MyLogger.OpenLogFile();
                    }
                    else if(name == "ok")
                    {
                        // The current version is acknowledged first, then the inspector is
                        // refreshed with SendToPI.
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        ShowHideSection();
                        SendToPI();
                    }
                    else if (value == "propertyInspectorPresent")
                    {
                        // Skipped while the constructor is still running, when settings are
                        // missing, or before global settings have arrived, because PrepareThings
                        // reads all three.
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "Command:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorPresent]");
                            IsVisibleInPropertyInspector = true;
                            PrepareThings();
                        }
                    }

                    else if (value == "propertyInspectorWillDisappear")
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "Command:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorWillDisappear]");
                        IsVisibleInPropertyInspector = false;
                        // Save everything here since it may have changed when the Property Inspektor was hidden
                        SaveSettings();
                    }
                }
            }
        }

        private void ShowHideSection()
        {
        }

        /// <summary>
        /// Property inspector did appear.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SDEventReceivedEventArgs{PropertyInspectorDidAppear}"/> instance containing the event data.</param>
        private void StreamDeckConnection_OnPropertyInspectorDidAppear(object sender, SDEventReceivedEventArgs<PropertyInspectorDidAppear> e)
        {
            // The same context filter as for inspector messages, since every button's handler sees
            // this event.
            if (e.Event.Context == Connection?.ContextId)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "Command:OnPIDidAppear [" + Connection?.ContextId + "]");
               IsVisibleInPropertyInspector = true;
                    PrepareThings();
            }
        }

        /// <summary>
        /// Enable UI and prepare content according to data in global settings and any just received from PI.
        /// </summary>
        private void PrepareThings()
        {
            // The news text is set only for this one SendToPI and cleared right after, so a later
            // SaveSettings or SendToPI does not repeat it.
            settings.showPopupWindow = GlobalSettings.NewsToDisplay(CurrentVersion, Connection);
            // The drop-downs and the logging box are brought up to date before SendToPI, which
            // sends the whole settings object.
            PrepareDropDowns();
            PrepareLoggingCheckbox();
            ShowHideSection();
            SendToPI();
            settings.showPopupWindow = String.Empty;
        }

        #endregion

        #region Stream Deck message handling


        /// <summary>
        /// Key was pressed
        /// </summary>
        /// <param name="payload"></param>
        public override void KeyPressed(KeyPayload payload)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Command:KeyPressed [{Connection.ContextId} {LogSpec()}]");


            // The first selected level that is a command is sent; done tells whether Dorico took
            // it, so no command, a refused one or no connection shows the alert.
            string command = new[] { settings.selectedLevel1, settings.selectedLevel2, settings.selectedLevel3 }
                .FirstOrDefault(level => { DoricoController.Instance.GetItem(level, out bool isCommand, out _, out _); return isCommand; });
            // The short-circuit keeps SendCommand from being called when no level is a command.
            // GetItem's first flag is the same one PrepareLevel2 and PrepareLevel3 use to decide
            // whether a deeper level is shown. Example: with sl1 not a command and sl2 a command,
            // sl2 is sent and sl3 is never checked.
            Boolean done = command != null && DoricoController.Instance.SendCommand(command, 1, out _);

            if (!done)
            {
                Connection?.ShowAlert();
            }
        }

        /// <summary>
        /// Key was released
        /// </summary>
        /// <param name="payload"></param>
        public override void KeyReleased(KeyPayload payload) { }

        /// <summary>
        /// A timer that ticks at one second intervals when the key is active. 
        /// </summary>
        public override void OnTick() { }



        /// <summary>
        /// Settings have changed
        /// </summary>
        /// <param name="payload"></param>
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            // Any popup text is dropped before the incoming values are applied, so the save below
            // never stores it.
            settings.showPopupWindow = string.Empty;

            Boolean globalChanged = false;

            // The settings come from the inspector, so it is treated as open, and SaveSettings
            // below also sends the refreshed settings back to it.
            IsVisibleInPropertyInspector = true;
            List<JToken> jTokens = payload.Settings.Children().ToList();
            foreach (JToken jToken in jTokens)
            {
                JProperty property = (JProperty)jToken;
                string name = property.Name;
                // ToObject<string> turns non-string JSON values into text; for example, a JSON
                // true becomes "True", which Boolean.Parse below accepts.
                string value = property.Value.ToObject<string>();


                switch (name)
                {
                    case "sl1":
                        // Only a changed value is logged and stored. Keys not listed in the switch
                        // fall through untouched.
                        if (value != this.settings.selectedLevel1)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Command:ReceivedSettings [{Connection.ContextId} selectedLevel1 - '{this.settings.selectedLevel1}' => '{value}']");
                            this.settings.selectedLevel1 = value;
                        }
                        break;

                    case "sl2":
                        if (value != this.settings.selectedLevel2)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Command:ReceivedSettings [{Connection.ContextId} selectedLevel2 - '{this.settings.selectedLevel2}' => '{value}']");
                            this.settings.selectedLevel2 = value;
                        }
                        break;

                    case "sl3":
                        if (value != this.settings.selectedLevel3)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Command:ReceivedSettings [{Connection.ContextId} selectedLevel3 - '{this.settings.selectedLevel3}' => '{value}']");
                            this.settings.selectedLevel3 = value;
                        }
                        break;

                    // Both the short JSON name and the long name are accepted.
                    case "spw":
                    case "showPopupWindow":
                        settings.showPopupWindow = string.Empty;
                        break;


                    case "el":
                    case "enableLogging":
                        // Boolean.Parse accepts only true or false in any letter case and throws
                        // on anything else. The trigger file is then created or deleted to match.
                        this.settings.enableLogging = Boolean.Parse(value);
                        if (this.settings.enableLogging)
                            MyLogger.CreateLogTriggerFile();
                        else
                            MyLogger.DeleteLogTriggerFile();
                        break;

                }
            }
            // The lists are rebuilt after all selections are applied, so a new level 1 choice can
            // replace a level 2 or level 3 selection that no longer fits before the save.
            PrepareDropDowns();
            SaveSettings();
            if(globalChanged)SaveGlobalSettings();
        }


        /// <summary>
        /// Global settings have changed.
        /// </summary>
        /// <param name="payload"></param>
        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload) { }

        #endregion

        #region Private methods


        /// <summary>
        /// The order matters. PrepareLevel2 reads the level 1 selection that PrepareLevel1 may just
        /// have set. PrepareLevel3 reads the level 2 selection and overwrites the showLevel3 value
        /// PrepareLevel2 set.
        /// </summary>
        private void PrepareDropDowns()
        {
            PrepareLevel1();
            PrepareLevel2();
            PrepareLevel3();
        }


        /// <summary>
        /// Only an empty selection is replaced by the first item; a stored selection is kept as it
        /// is, and an empty list changes nothing.
        /// </summary>
        private void PrepareLevel1()
        {
            this.settings.Level1 = DoricoController.Instance.GetLevel1();
            if (this.settings.Level1.Count > 0)
            {
                if (String.IsNullOrEmpty(this.settings.selectedLevel1))
                {
                    this.settings.selectedLevel1 = this.settings.Level1[0].InternalName;
                }
            }
        }


        /// <summary>
        /// When the level 1 item is single, both deeper levels are hidden and the Level2 list and
        /// selection stay as they were. Otherwise level 2 is shown and level 3 is hidden until
        /// PrepareLevel3 decides. Example: with level 1 'A' not single and Level2 [B, C], a
        /// selection of 'D' becomes 'B', 'C' stays, and an empty list leaves 'D'.
        /// </summary>
        private void PrepareLevel2()
        {
            DoricoController.Instance.GetItem(this.settings.selectedLevel1, out bool isSingle, out _, out _);

            if (isSingle)
            {
                this.settings.showLevel2 = false;
                this.settings.showLevel3 = false;
            }
            else
            {
                this.settings.showLevel2 = true;
                this.settings.showLevel3 = false;
                this.settings.Level2 = DoricoController.Instance.GetLevel2(this.settings.selectedLevel1);
                if (this.settings.Level2.Count > 0)
                {
                    // A selection from another level 1 group is replaced as an empty one is.
                    if (!this.settings.Level2.Any(x => x.InternalName == this.settings.selectedLevel2))
                    {
                        this.settings.selectedLevel2 = this.settings.Level2[0].InternalName;
                    }
                }
            }
        }


        /// <summary>
        /// Level 3 is shown only when neither the level 1 nor the level 2 selection is single. Its
        /// list comes from both selections, and a selection missing from a non-empty list is
        /// replaced by the first item, as for level 2.
        /// </summary>
        private void PrepareLevel3()
        {
            DoricoController.Instance.GetItem(this.settings.selectedLevel1, out bool isSingle, out _, out _);
            if (isSingle)
            {
                this.settings.showLevel3 = false;
            }
            else
            {
                DoricoController.Instance.GetItem(this.settings.selectedLevel2, out bool isLevel2Single, out _, out _);
                if (isLevel2Single)
                {
                    this.settings.showLevel3 = false;
                }
                else
                {
                    this.settings.showLevel3 = true;
                    this.settings.Level3 = DoricoController.Instance.GetLevel3(this.settings.selectedLevel1, this.settings.selectedLevel2);

                    if (this.settings.Level3.Count > 0)
                    {
                        if (!this.settings.Level3.Any(x => x.InternalName == this.settings.selectedLevel3))
                        {
                            this.settings.selectedLevel3 = this.settings.Level3[0].InternalName;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Prepare logging checkbox to ensure it matches the global setting value
        /// </summary>
        private void PrepareLoggingCheckbox()
        {
            // Mirrors the logger's current state, so the inspector checkbox shows it even when the
            // stored value differs.
            this.settings.enableLogging = MyLogger.ShouldILog;
        }



        /// <summary>
        /// Save any dynamic content temporarily removed and then restore. In this way we can save dynamic content that is independent of button instance without causing knoock-on effects when saving settings.
        /// </summary>
        private Task SaveSettings()
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"Command:SaveSettings [{Connection.ContextId} {LogSpec()}]");

            try
            {
                // The removal, the snapshot and the restore run in this order. JObject.FromObject
                // serializes at once, so the stored JSON is taken while the dynamic content is
                // out, and the restore puts it back before SendToPI sends the full object.
                DynamicContentRemoved = true;
                List<SavedItem> removed = ContentSaver.SaveDynamicContent(typeof(PluginSettings), settings);

                Task saved = Connection.SetSettingsAsync(JObject.FromObject(settings));

                ContentSaver.RestoreDynamicContent(typeof(PluginSettings), settings, removed);

                if (IsVisibleInPropertyInspector)
                {
                    SendToPI();
                }
                // The settings write task is returned without being awaited, and the inspector
                // send is not part of it.
                return saved;
            }
            finally
            {
                // Reset in finally so that an exception during the save does not leave the flag
                // set.
                DynamicContentRemoved = false;
            }
        }


        private Task SendToPI()
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"Command:SendToPI [{Connection.ContextId} {LogSpec()}]");

            // Sends the whole object, including the level lists and showPopupWindow, so callers
            // set or clear those fields first.
            return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
        }



        private Task SaveGlobalSettings()
        {
            // The file is written synchronously, so the returned task is already complete.
            GlobalSettings.WriteGlobalSettingsFile();
            return Task.CompletedTask;
        }

        public override void SecondActivation()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Command:SecondActivation [{Connection.ContextId} {LogSpec()}]");
        }

        private string LogSpec()
        {
            return "";
        }
        #endregion

        /// <summary>
        /// Dispose of  plugin
        /// </summary>
        public override void Dispose()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Command:Dispose [{Connection.ContextId} {LogSpec()}]");
            // Detaches the handlers from the shared connection so a disposed button no longer
            // reacts to its events.
            RemoveStreamDeckEvents();
        }
    }
}
