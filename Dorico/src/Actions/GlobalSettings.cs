/*
 * Keeps a single shared settings object for the Dorico plugin and stores it as JSON in a per-user
 * file whose location depends on the operating system. Initialize runs once under a lock. It
 * resets defaults, logs folder paths, loads the file over those defaults, and then starts the
 * Dorico controller with the loaded GUID. When the controller reports a new GUID, the handler
 * stores it and rewrites the file at once, so the file and the static instance stay in step.
 * Reading accepts only the DoricoGUID and LogID entries, and only non-blank values replace what is
 * held.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dorico.Actions
{
    /// <summary>
    /// Instances carry the serialized fields, while the static members manage the single shared
    /// instance held in globalSettings.
    /// </summary>
    internal class GlobalSettings
    {
        /// <summary>
        /// Filled only during a save: WriteGlobalSettingsFile sets it just before serializing and
        /// empties it afterwards, and reading ignores it.
        /// </summary>
        [JsonProperty(PropertyName = "Comment")]
        public string Comment { get; set; }
        /// <summary>
        /// Loaded from the file at startup, handed to the controller, and rewritten whenever the
        /// controller reports a change.
        /// </summary>
        [JsonProperty(PropertyName = "DoricoGUID")]
        public string DoricoGUID { get; set; }

        [JsonProperty(PropertyName = "newsDisplayedForVersion")]
        public string newsDisplayedForVersion { get; set; }

        [JsonProperty(PropertyName = "VersionNumberAcknowledged")]
        public string VersionNumberAcknowledged { get; set; }

        /// <summary>
        /// Set only by DecipherJson when the file holds a non-blank value; nothing else in this
        /// class assigns it.
        /// </summary>
        [JsonProperty(PropertyName = "LogID")]
        public string LogID { get; set; }

        public enum eNewsState
        {
            DoNotDisplay,   // 0
            DisplayUpdates, // 1
            DisplayNewUser, // 2
        }

        /// <summary>
        /// The one instance that is serialized to and read from the settings file; the static
        /// methods all work on it.
        /// </summary>
        internal static GlobalSettings globalSettings = new GlobalSettings();
        /// <summary>
        /// Guards Initialize so that concurrent first calls run the setup only once.
        /// </summary>
        private static object initLock = new object();

        private static bool NewsDisplayed = false;
        /// <summary>
        /// Set at the end of Initialize, after the file read and controller start, so later calls
        /// return without repeating them.
        /// </summary>
        internal static bool GlobalSettingsAreInitialized = false;
        internal static bool IsReceived = false;
        private static bool IgnoreReceivedSettings = false;
        private static bool ExistingButtonsPresent = false;
        /// <summary>
        /// Last settings summary written to the log by a read or write; a new line is logged only
        /// when the summary differs, so repeated saves of unchanged values stay quiet.
        /// </summary>
        private static string LastLoggedSettings;

        private static DateTime ReceivedGlobalSettingsAt = DateTime.MinValue;

        private static bool SaveStateTriggered = false;

        /// <summary>
        /// Starts at MinValue, so the first write failure is always logged even when logging is
        /// off.
        /// </summary>
        private static DateTime GlobalSettingsFileFailTime = DateTime.MinValue;

        public static event GlobalSettings.GlobalSettingsChanged GlobalSettingsChangedEvent;
        /// <summary>
        /// Handlers receive constructorcall=false from NotifyAll, which is the parameter's default.
        /// </summary>
        public delegate void GlobalSettingsChanged(bool constructorcall = false);

        #region PUBLIC METHODS
        /// <summary>
        /// Returns an empty string on both the normal and the exception path, whatever the
        /// arguments.
        /// </summary>
        public static string NewsToDisplay(string current, BarRaider.SdTools.ISDConnection connection)
        {
            try
            {
                return String.Empty;

            }
            catch
            {
                return String.Empty;
            }
        }

        public static void SetExistingButtonsPresent()
        {
            ExistingButtonsPresent = true;
        }

        /// <summary>
        /// Always reports that no update is available, with an empty message.
        /// </summary>
        public static bool CheckIfUpdatedVersionIsAvailable(string current, out string message)
        {
            message = string.Empty;
            return false;
        }

        public static void SetAcknowledgedVersionNumber(ISDConnection connection)
        {
        }
        #endregion

        #region INITIALIZATION
        /// <summary>
        /// The steps run in this order because defaults must be in place before the file overwrites
        /// them, and the controller must receive the GUID read from the file. The flag is checked
        /// inside the lock, so a second caller waiting on the lock sees it set and skips the setup.
        /// </summary>
        public static void Initialize(SDConnection connection)
        {
            lock (initLock)
            {
                if (!GlobalSettingsAreInitialized)
                {

                    GetDefaultValues();

                    LogFolderPaths();

                    ReadGlobalSettingsFile();

                    InitializeDoricoController();

                    GlobalSettingsAreInitialized = true;
                    IsReceived = true;
                }
            }
        }

        /// <summary>
        /// Subscribes before initializing, so a GUID change raised while the controller starts is
        /// already handled and saved.
        /// </summary>
        public static void InitializeDoricoController()
        {
            DoricoController.Instance.GUIDChangedEvent += OnGUIDChangedEvent;
            DoricoController.Instance.Initialize(globalSettings.DoricoGUID);
        }

        public static void RestartDoricoController()
        {
            DoricoController.Instance.Reset();
        }

        /// <summary>
        /// Writes the four base folders to the debug log, and only when logging is enabled.
        /// </summary>
        private static void LogFolderPaths()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:FolderPath [PluginPath:'{StreamDeckLogger.Tools.PluginPath}']");
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:FolderPath [DocumentsPath:'{StreamDeckLogger.Tools.DocumentsPath}']");
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:FolderPath [TorreNiaPath:'{StreamDeckLogger.Tools.TorreNiaPath}']");
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:FolderPath [MusicPath:'{StreamDeckLogger.Tools.MusicPath}']");
            }
        }

        /// <summary>
        /// Blanks Comment and DoricoGUID and leaves LogID as it is.
        /// </summary>
        private static void GetDefaultValues()
        {
            globalSettings.Comment = string.Empty;
            globalSettings.DoricoGUID = string.Empty;
        }
        #endregion

        #region Action Handling

        #endregion

        #region Doricocontroller Handling
        /// <summary>
        /// Persists each reported GUID immediately, so a restart resumes with it.
        /// </summary>
        private static void OnGUIDChangedEvent(string guid)
        {
            globalSettings.DoricoGUID = guid;
            WriteGlobalSettingsFile();
        }
        #endregion



        #region LOGGING
        /// <summary>
        /// Short summary compared against LastLoggedSettings to skip logging settings that have not
        /// changed since the last log line.
        /// </summary>
        private static string GetLogString()
        {
            return $"(DoricoGUID:{globalSettings.DoricoGUID}";
        }

        #endregion

        /// <summary>
        /// Raises the change event with no argument, so handlers see constructorcall false; with no
        /// subscribers nothing happens.
        /// </summary>
        public static void NotifyAll()
        {
            GlobalSettingsChangedEvent?.Invoke();
        }

        #region Global Settings File handling
        /// <summary>
        /// Lies in the TorreNiaPath folder from the logger tools, which the write creates if it is
        /// missing.
        /// </summary>
        private static string GlobalSettingsFilePath_Win
        {
            get
            {
                return Path.Combine(StreamDeckLogger.Tools.TorreNiaPath, "StreamDeckDoricoGlobalSettings.json");
            }
        }

        /// <summary>
        /// Builds &lt;user profile&gt;/Library/Application
        /// Support/se.torrenia.midi.sdPlugin/StreamDeckDoricoGlobalSettings.json;
        /// WriteGlobalSettingsFile creates the folder part if it does not exist.
        /// </summary>
        private static string GlobalSettingsFilePath_Mac
        {
            get
            {
                string[] pathParts = { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                "Library",
                                "Application Support",
                                "se.torrenia.midi.sdPlugin",
                                "StreamDeckDoricoGlobalSettings.json" };
                return Path.Combine(pathParts);
            }
        }

        internal static void WriteGlobalSettingsFile()
        {
            try
            {
                // Starts with the Windows path and switches to the Mac path only on the
                // non-Windows branch, after making sure that folder exists.
                string filePath = GlobalSettingsFilePath_Win;
                if (StreamDeckLogger.Tools.IsWindows)
                {
                    if (!Directory.Exists(StreamDeckLogger.Tools.TorreNiaPath))
                    {
                        Directory.CreateDirectory(StreamDeckLogger.Tools.TorreNiaPath);
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:WriteGlobalSettingsFile ['Trevliga Spel' folder created]");
                    }
                }
                else
                {
                    if (!Directory.Exists(Path.GetDirectoryName(GlobalSettingsFilePath_Mac)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(GlobalSettingsFilePath_Mac));
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:WriteGlobalSettingsFile ['se.torrenia.midi.sdPlugin' folder created]");
                    }
                    filePath = GlobalSettingsFilePath_Mac;
                }

                // The explanatory text appears only in the written file, because it is cleared
                // again after the write.
                globalSettings.Comment = "This file stores global data for the Stream Deck Dorico plugin and is for the plugin's internal use only. Do not delete, move or edit this file in any way. Doing so will have a (probably bad) impact on your Dorico plugin.";
                // File.CreateText replaces any existing file, so each save writes the whole object
                // rather than merging into the old content.
                using (StreamWriter sw = File.CreateText(filePath))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    serializer.Serialize(sw, globalSettings);
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:WriteGlobalSettingsFile [file updated]");

                if (StreamDeckLogger.MyLogger.ShouldILog)
                {
                    string logString = GetLogString();
                    if (logString != LastLoggedSettings)
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:WriteGlobalSettingsFile [{logString}]");
                        LastLoggedSettings = logString;
                    }
                }

                globalSettings.Comment = String.Empty;
            }
            catch (Exception ex)
            {
                // With logging off, at most one warning is written per calendar day. A failure at
                // 09:00 logs and stamps the time, a second failure at 14:00 the same day is
                // skipped, and the first failure on the next day logs again.
                if (StreamDeckLogger.MyLogger.ShouldILog || GlobalSettingsFileFailTime.Date < DateTime.Today)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"GlobalSettings:WriteGlobalSettingsFile [Exception:{ex}]");
                    GlobalSettingsFileFailTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Reads the file for the current platform and merges its DoricoGUID and LogID through
        /// DecipherJson. When the file is read, it returns whether any held value changed. When the
        /// file is missing or reading throws, it resets defaults and returns true.
        /// </summary>
        private static bool ReadGlobalSettingsFile()
        {
            bool isReceived = false;
            try
            {
                if (StreamDeckLogger.Tools.IsWindows)
                {
                    if (File.Exists(GlobalSettingsFilePath_Win))
                    {
                        using (StreamReader sr = File.OpenText(GlobalSettingsFilePath_Win))
                        {
                            // Parsing the root and listing it yields the top-level properties of
                            // the JSON object, one token each.
                            List<JToken> rawItems = JToken.Parse(sr.ReadToEnd()).ToList();
                            isReceived = DecipherJson(rawItems);

                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:ReadGlobalSettingsFile [file read]");

                            // Logs only when logging is on and the file actually changed a held
                            // value.
                            if (StreamDeckLogger.MyLogger.ShouldILog & isReceived)
                            {
                                string logString = GetLogString();
                                if (logString != LastLoggedSettings)
                                {
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:ReceivedGlobalSettings [{logString}]");
                                    LastLoggedSettings = logString;
                                }
                            }

                            return isReceived;
                        }
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"GlobalSettings:ReadGlobalSettingsFile [file not found]");
                    }
                }
                else
                {
                    if (File.Exists(GlobalSettingsFilePath_Mac))
                    {
                        using (StreamReader sr = File.OpenText(GlobalSettingsFilePath_Mac))
                        {
                            List<JToken> rawItems = JToken.Parse(sr.ReadToEnd()).ToList();
                            isReceived = DecipherJson(rawItems);

                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:ReadGlobalSettingsFile [file read]");

                            if (StreamDeckLogger.MyLogger.ShouldILog & isReceived)
                            {
                                string logString = GetLogString();
                                if (logString != LastLoggedSettings)
                                {
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:ReceivedGlobalSettings [{logString}]");
                                    LastLoggedSettings = logString;
                                }
                            }

                            return isReceived;
                        }
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"GlobalSettings:ReadGlobalSettingsFile [file not found]");
                    }
                }

            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlobalSettings:ReadGlobalSettingsFile [Exception:'{ex}']");
            }

            // Reached only when the file is absent or the read threw; a successful read returns
            // from inside the using block.
            GetDefaultValues();

            return true;
        }

        /// <summary>
        /// Treats each top-level token as a property; a token that is not one, or a value that
        /// cannot become a string, throws and is skipped without stopping the loop. Only DoricoGUID
        /// and LogID are taken, and only when the value is non-blank and differs from the held one.
        /// For example, with an empty held GUID and "abc" in the file, the GUID becomes "abc" and
        /// the result is true; reading the same file again returns false.
        /// </summary>
        private static bool DecipherJson(List<JToken> items)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:ReceivedGlobalSettings [Global settings item count={items.Count}]");
            bool isReceived = false;
            foreach (JToken jt in items)
            {
                try
                {
                    JProperty setting = (JProperty)jt;
                    string newPropertyName = setting.Name;
                    string newStringValue = String.Empty;
                    JArray? newArrayValue = null;
                    // Array values are kept apart and leave the string empty, so an array under
                    // either known name is ignored.
                    if (setting.Value.Type == JTokenType.Array)
                    {
                        newArrayValue = (JArray?)setting.Value;
                    }
                    else
                    {
                        newStringValue = setting.Value.ToObject<string>();
                    }

                    switch (newPropertyName)
                    {
                        case "DoricoGUID":
                            if (!String.IsNullOrWhiteSpace(newStringValue))
                            {
                                if (globalSettings.DoricoGUID != newStringValue)
                                {
                                    globalSettings.DoricoGUID = newStringValue;
                                    isReceived = true;
                                }
                            }
                            break;
                        case "LogID":
                            if (!String.IsNullOrWhiteSpace(newStringValue))
                            {
                                if (globalSettings.LogID != newStringValue)
                                {
                                    globalSettings.LogID = newStringValue;
                                    isReceived = true;
                                }
                            }
                            break;

                    }
                }
                catch { }
            }
            return isReceived;
        }

        #endregion

        #region Cleanup
        /// <summary>
        /// Detaches the GUID handler added in InitializeDoricoController, so controller GUID
        /// changes no longer rewrite the settings file.
        /// </summary>
        public static void Cleanup()
        {
            DoricoController.Instance.GUIDChangedEvent -= OnGUIDChangedEvent;
        }
        #endregion
    }
}
