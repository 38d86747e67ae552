/*
 * Routes messages to the SdTools logger and lets a trigger file in the plugin folder switch detail
 * on and off while the plugin runs. The file's presence sets level 1, and its text, matched
 * without regard to case, adds level 2 for "level2", level 3 for "level3" and the thread CPU
 * sampler for "cpu". LogFirstStart must run first: it reads the file, starts a FileSystemWatcher
 * and pushes the matching level to the library. Watcher events and the create and delete helpers
 * then rewrite the shared static flags, log each transition and call UpdateBarRaiderLogger, and
 * CleanUp stops the watcher and the sampler.
 */
using BarRaider.SdTools;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace StreamDeckLogger
{
	public class MyLogger
    {
        /// <summary>
        /// Log casts the first five values by position to TracingLevel, so their order must match
        /// that enum. INSANE has no counterpart there and is handled on its own.
        /// </summary>
        public enum MyTracingLevel { DEBUG, INFO,  WARN, ERROR, FATAL, INSANE}

        /// <summary>
        /// This file is watched in PluginPath. Its presence enables level 1 logging, and its text
        /// selects the higher levels.
        /// </summary>
        private static string LogTriggerFileName = "EnableLogging.txt";
        /// <summary>
        /// OpenLogFile opens, and ClearLogFile empties, the file of this name in PluginPath.
        /// </summary>
        public static string LogFileName = "pluginlog.txt";
        /// <summary>
        /// Plugin version from the start payload, appended to several start messages.
        /// </summary>
        private static string pluginVersion;
        /// <summary>
        /// The first LogFirstStart call sets this, so later calls only refresh pluginVersion and
        /// never create a second watcher.
        /// </summary>
        private static bool firstStartLogged = false;
        /// <summary>
        /// True while the trigger file exists; it gates every DEBUG message in Log.
        /// </summary>
        private static bool shouldLog = false;
        /// <summary>
        /// Set only from the trigger file's text in CheckContent, or directly by
        /// CreateLogTriggerFile.
        /// </summary>
        private static bool shouldLogLevel2 = false;
		private static bool shouldLogLevel3 = false;
		private static bool testMode = false;
        private static int logLevel = 0;
		/// <summary>
		/// True while the CPU sampler is meant to run; it is also passed with every message to the
		/// library.
		/// </summary>
		private static bool ThreadCountRunning = false;
		/// <summary>
		/// Time of the previous ElapsedTime call; null until the first one.
		/// </summary>
		private static DateTime? _lastTimeStamp;
        private static string LogName;
        /// <summary>
        /// Each lock guards one entry point: ElapsedTime, LogFirstStart, the Created handler,
        /// EndExtendedLog and the trigger-file check.
        /// </summary>
        private static object TimeLock = new object();
        private static object FirstLock = new object();
        private static object CreatedLock = new object();
        private static object EndLock = new object();
        private static object CheckLock = new object();

		/// <summary>
		/// Each higher level implies the lower ones, so with only level 3 set all three properties
		/// are true.
		/// </summary>
		public static bool ShouldILog => shouldLog || shouldLogLevel2 || shouldLogLevel3 || testMode;

		public static bool ShouldILogLevel2 => shouldLogLevel2 || shouldLogLevel3 || testMode;

		public static bool ShouldILogLevel3 => shouldLogLevel3 || testMode;

        private static FileSystemWatcher triggerWatcher;

        /// <summary>
        /// Level is level of the message
        /// Severity is global
        /// </summary>
        /// <param name="level"></param>
        /// <param name="text"></param>
        public static void Log(MyTracingLevel level, string text)
        {
            // INSANE is written as DEBUG, and only at level 2 or above. The DEBUG overload then
            // also requires shouldLog, so both conditions must hold.
            if (level == MyTracingLevel.INSANE)
            {
                if (ShouldILogLevel2)
                {
                    Log(TracingLevel.DEBUG, ObscureUserID(text));
                }
            }
            else
            {
                // This works for DEBUG through FATAL because the two enums share their order. For
                // example, WARN, the third value, becomes TracingLevel's third value.
                Log((TracingLevel)level, ObscureUserID(text));
            }
        }

        /// <summary>
        /// Level is level of the message
        /// Severity is global
        /// </summary>
        /// <param name="level"></param>
        /// <param name="text"></param>
        public static void Log(TracingLevel level, string text)
        {
            // DEBUG messages pass only while the trigger file exists. Every other level is always
            // forwarded, and the library then applies its own level.
            if (shouldLog || level != TracingLevel.DEBUG)
            {
                LogMessage(level, ObscureUserID(text));
            }
        }

        private static string ObscureUserID(string text)
        {
            return text;
        }
        /// <summary>
        /// Returns the current time plus the milliseconds since the previous call, padded to nine
        /// characters; the first call reports 0.00. Example: calls at 12:00:00.2500 and
        /// 12:00:00.5000 make the second return "   250.00ms" after its timestamp.
        /// </summary>
        private static string ElapsedTime()
        {
            lock (TimeLock)
            {
                var now = DateTime.Now;
                var last = _lastTimeStamp ?? now;
                var milliseconds = (now - last).TotalMilliseconds;

                var formattedOffset = $"{milliseconds:f2}".PadLeft(9);

                _lastTimeStamp = now;

                return now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + " " + formattedOffset + "ms";
            }
        }
        /// <summary>
        /// A null payload is accepted and leaves pluginVersion as it was. Only the first call does
        /// the setup: it stores the log name, sets the library layout to the bare message, reads
        /// the trigger file, starts the watcher, pushes the level and then logs the start line with
        /// the CPU description.
        /// </summary>
        public static void LogFirstStart(InitialPayload payload, string logName)
        {
            lock(FirstLock)
            {
                if (payload != null)
                {
                    pluginVersion = payload.DeviceInfo.Plugin.Version;
                }
                if (!firstStartLogged)
                {
                    LogName = logName;
                    BarRaider.SdTools.Logger.Instance.Layout = "${message}";
                    CreateFileWatchers();
                    // This runs after CreateFileWatchers, so the level pushed reflects the trigger
                    // file's current content.
                    UpdateBarRaiderLogger();
                    Log(MyTracingLevel.INFO, LogName + ":Logger [Started, " + Tools.CPU + "]");
                    firstStartLogged = true;
                }
            }
        }

        /// <summary>
        /// Every message from both Log overloads ends here.
        /// </summary>
        private static void LogMessage(TracingLevel Level, string Message)
        {
            BarRaider.SdTools.Logger.Instance.Log(Level, Message, ThreadCountRunning);
        }


        /// <summary>
        /// Time of the last accepted CheckContent run. MinValue lets the first run through the 300
        /// ms gate.
        /// </summary>
        static DateTime lastCheck = DateTime.MinValue;
        private static void CreateFileWatchers()
        {
            // shouldLog is set from the file's existence before CheckContent runs, and
            // CheckContent compares it with wasDebug to log a level 1 change. This call runs
            // before the watcher is enabled, so no watcher-driven check can overlap it.
            bool wasDebug = shouldLog;
            shouldLog = File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName));
            CheckContent(wasDebug);
            // The filter limits events to the trigger file, and no events arrive until
            // EnableRaisingEvents is set below.
            triggerWatcher = new FileSystemWatcher
            {
                Path = Tools.PluginPath,
                Filter = LogTriggerFileName
            };

            // Add event handlers.
            triggerWatcher.Created += Watcher_Created;
            triggerWatcher.Deleted += Watcher_Deleted;
            triggerWatcher.Renamed += Watcher_Renamed;
            triggerWatcher.Changed += Watcher_Changed;
			triggerWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A content change leaves shouldLog as it is, so CheckContent sees no level 1 transition
        /// and reports only level 2, level 3 and sampler changes. The check runs on a task, so
        /// Read's retries and sleeps do not hold up the watcher's event thread.
        /// </summary>
        private static void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                lock (CheckLock) CheckContent(shouldLog);
            });
        }
        /// <summary>
        /// A rename can bring a file to the trigger name or take it away, so the file's existence
        /// after the rename decides which branch runs.
        /// </summary>
        private static void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            bool wasDebug = shouldLog;
            shouldLog = File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName));
            // When the file appears, the start is logged with the levels still held from before,
            // and the content is then read on a task.
            if (shouldLog)
            {
                Log(MyTracingLevel.INFO, $"{LogName}:Logger [logging level {LogLevel()} started ({pluginVersion}) (rename)]");
                Task.Factory.StartNew(() =>
                {
                    lock (CheckLock) CheckContent(wasDebug);
                });
            }
            else
            {
                // When the file disappears, this branch mirrors EndExtendedLog: it clears the
                // higher levels, stops the sampler and pushes the level.
                Log(MyTracingLevel.INFO, LogName + ":Logger [logging level " + LogLevel() + " ended (rename)]");
                shouldLogLevel2 = false;
                shouldLogLevel3 = false;
                if (ThreadCountRunning) ThreadCpuSampler.Stop();
                ThreadCountRunning = false;
                UpdateBarRaiderLogger();
            }
        }

        /// <summary>
        /// Reports the highest active flag as text. "1" is also returned when no flag is set.
        /// </summary>
        private static string LogLevel()
        {
            if (shouldLogLevel3)
            {
                return "3";
            }
            else if (shouldLogLevel2)
            {
                return "2";
            }
            else
            {
                return "1";
            }
        }

        /// <summary>
        /// Sets shouldLog without checking the file, so the start line shows the level held before
        /// the content is read. CheckContent then logs any change from that level.
        /// </summary>
        private static void Watcher_Created(object sender, FileSystemEventArgs e)
		{
            lock (CreatedLock)
			{
				var wasDebug = shouldLog;
				shouldLog = true;
				Log(MyTracingLevel.INFO, $"{LogName}:Logger [logging level {LogLevel()} started ({pluginVersion}) (create)");

				Task.Factory.StartNew(() =>
				{
					lock (CheckLock) CheckContent(wasDebug);
				});
			}
		}
        /// <summary>
        /// A delete made through DeleteLogTriggerFile has already ended the levels, so this second
        /// call finds the flags false and logs nothing.
        /// </summary>
        private static void Watcher_Deleted(object sender, FileSystemEventArgs e)
        { 
            EndExtendedLog();
        }

		/// <summary>
		/// Clears all levels and stops the CPU sampler. UpdateBarRaiderLogger sets no level when
		/// every flag is false, so the library keeps its last level.
		/// </summary>
		private static void EndExtendedLog()
		{
			lock (EndLock)
			{
				if (shouldLog || shouldLogLevel2 || shouldLogLevel3) // no need to log if there wasn't logging in the first place
				{
                    Log(MyTracingLevel.INFO, LogName + ":Logger [logging level " + LogLevel() + " ended (delete)]");
				}
				shouldLog = false;
				shouldLogLevel2 = false;
				shouldLogLevel3 = false;
				if (ThreadCountRunning) ThreadCpuSampler.Stop();
				ThreadCountRunning = false;
				UpdateBarRaiderLogger();
			}
		}

		/// <summary>
		/// Re-reads the trigger file and logs level transitions. A call within 300 ms of the
		/// previous accepted one does nothing at all, which absorbs the Created and Changed pair a
		/// single save often raises. The watcher's calls hold CheckLock, so they run one at a time.
		/// </summary>
		private static void CheckContent(bool didILogDebug)
		{
			// Example: an accepted run at 0 ms sets lastCheck, a run at 120 ms is skipped, and a
			// run at 400 ms is accepted again.
			if ((DateTime.Now - TimeSpan.FromMilliseconds(300)) > lastCheck)
			{
				// The version suffix appears on a start line only when no "ended" line was written
				// just before it in the same call.
				string extra = " (" + pluginVersion + ")";
				lastCheck = DateTime.Now;
				var wasLevel2 = shouldLogLevel2;
				var wasLevel3 = shouldLogLevel3;
				var hadThreadCount = ThreadCountRunning;
				// Clearing the flags before the read means a failed read leaves all three off.
				shouldLogLevel2 = false;
				shouldLogLevel3 = false;
				ThreadCountRunning = false;
				try
				{
					// Read throws once its retries run out, and the catch below turns that into
					// all flags off.
					string content = Read(Path.Combine(Tools.PluginPath, LogTriggerFileName));
					// These are plain substring tests: text containing both "level2" and "level3"
					// sets both flags, and "Level2" counts as well.
					shouldLogLevel2 = content.ToLower().Contains("level2");
					shouldLogLevel3 = content.ToLower().Contains("level3");
					ThreadCountRunning = content.ToLower().Contains("cpu");
				}
				catch
				{
					shouldLogLevel2 = false;
					shouldLogLevel3 = false;
					ThreadCountRunning = false;
				}
				// Only one level transition branch runs per call, checked in this order: level 3,
				// level 2, level 1. The CPU sampler is checked after them on its own.
				if (wasLevel3 != shouldLogLevel3)
				{
					if (shouldLogLevel3)
                    {
                        // Moving up to level 3 first reports the level being left. Example: the
                        // text changes from "level2" to "level3", so "level 2 ended (change)" is
                        // logged and the level 3 start line drops the version suffix. Level 1 is
                        // reported as ended only when the caller passed true and shouldLog is now
                        // false.
                        if (wasLevel2 != shouldLogLevel2 && wasLevel2)
						{
                            Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 2 ended (change)]");
							extra = string.Empty;
						}
                        else if (didILogDebug != shouldLog && didILogDebug)
						{
                            Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 1 ended (change)]");
                            extra = string.Empty;
						}
						Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 3 started" + extra + " (change)]");
					}
					else
					{
                        // Leaving level 3 reports the level that remains, if any. With no level
                        // left, nothing more is logged.
                        Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 3 ended]");
                        if (shouldLogLevel2)
						{
                            Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 2 started" + extra + " (change)]");
						}
						else if (shouldLog)
						{
                            Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 1 started" + extra + " (change)]");
						}
					}
				}
				else if (wasLevel2 != shouldLogLevel2)
				{
					// Reached only when level 3 did not change; the same pattern applies one level
					// lower.
					if (shouldLogLevel2)
					{
                        if (didILogDebug != shouldLog && didILogDebug)
                        {
                            Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 1 ended (change)]");
                            extra = string.Empty;
                        }
                        Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 2 started" + extra + " (change)]");
					}
					else
					{
                        Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 2 ended");
                        if (shouldLog)
						{
                            Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 1 started" + extra + " (change)]");
						}
					}
				}
				else if (didILogDebug != shouldLog)
				{
					// Reached only when neither higher level changed and the caller's earlier
					// shouldLog differs from the current one.
					if (shouldLog)
                    {
                        Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 1 started" + extra + " (change)]");
                    }
					else
					{
                        Log(MyTracingLevel.INFO, LogName + ":Logger [logging level 1 ended (change)]");
					}
				}
                // The sampler is checked apart from the levels. Every 10 seconds it reports the
                // five busiest threads, and the reports go through the DEBUG path, so they appear
                // only while shouldLog is true.
                if (hadThreadCount != ThreadCountRunning)
                {
                    if (ThreadCountRunning)
                    {
                        if (ShouldILog) Log(MyTracingLevel.DEBUG, LogName + ":Logger [Thread count started (change)]");
                        ThreadCpuSampler.Start(
                          reportInterval: TimeSpan.FromSeconds(10),
                          topN: 5,
                          log: s => Log(TracingLevel.DEBUG, s));
                    }
                    else
                    {
                        if (ShouldILog) Log(MyTracingLevel.DEBUG, LogName + ":Logger [Thread count stopped (change)]");
                        ThreadCpuSampler.Stop();
                    }
                }

                // The level is pushed only after an accepted run; a skipped run changes nothing.
                UpdateBarRaiderLogger();
            }
		}

        /// <summary>
        /// Makes up to five attempts, sleeping 100 ms after each of the first four failures caused
        /// by a missing file or an IOException with the HResult tested below. The fifth failure
        /// propagates to the caller, as does any other exception at once. Example: a missing file
        /// costs four sleeps, about 400 ms, before FileNotFoundException is thrown.
        /// </summary>
        private static string Read(string path)
        {
            int tries = 0;
            if (!string.IsNullOrWhiteSpace(path))
            {
                while (tries < 5)
                {
                    try
                    {
                        return File.ReadAllText(path);
                    }
                    catch (FileNotFoundException) when (tries < 4)
                    {
                        Thread.Sleep(100);
                    }
                    catch (IOException e) when (e.HResult == unchecked((int)0x80070020) && tries < 4)
                    {
                        Thread.Sleep(100);
                    }

                    tries++;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Events are stopped before the handlers are removed, so no handler starts during
        /// teardown. The field keeps the disposed watcher, and LogFirstStart will not create a new
        /// one because firstStartLogged stays true.
        /// </summary>
        public static void DisposeFileWatcher()
        {
            if (triggerWatcher != null)
            {
				triggerWatcher.EnableRaisingEvents = false;
                // Remove event handlers.
                triggerWatcher.Created -= Watcher_Created;
                triggerWatcher.Deleted -= Watcher_Deleted;
                triggerWatcher.Renamed -= Watcher_Renamed;
                triggerWatcher.Changed -= Watcher_Changed;

                // remove object. 
                triggerWatcher.Dispose();
            }
        }
        /// <summary>
        /// Does nothing if the file already exists. The text written contains "level2", so the
        /// watcher's later content check keeps level 2 on. The flags are set at once, but the
        /// library level is not pushed here, and any exception is swallowed.
        /// </summary>
        public static void CreateLogTriggerFile()
        {
            try
            {
                if (!File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName)))
                {
                    using (FileStream fs = File.Create(Path.Combine(Tools.PluginPath, LogTriggerFileName)))
                    {
                        // GetBytes returns no byte-order mark, even though the encoding is built
                        // to emit one.
                        Byte[] info = new System.Text.UTF8Encoding(true).GetBytes("Auto created trigger file for level2 logging.");
                        fs.Write(info, 0, info.Length);
                        fs.Close();
                    }
                    // we know something changed so no need to wait for the file watcher
                    shouldLog = true;
                    shouldLogLevel2 = true;
                }
            }
            catch { }
        }
        /// <summary>
        /// Ends the levels at once instead of waiting for the Deleted event. It does nothing if the
        /// file is absent, and exceptions are swallowed.
        /// </summary>
        public static void DeleteLogTriggerFile()
        {
            try
            {
                if (File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName)))
                {
                    File.Delete(Path.Combine(Tools.PluginPath, LogTriggerFileName));
					// we know something changed so no need to wait for the file watcher
					EndExtendedLog();
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the log file with the shell's default handler for its type; failures are
        /// swallowed.
        /// </summary>
        public static void OpenLogFile()
        {
            try
            {
                using (System.Diagnostics.Process myProcess = new System.Diagnostics.Process())
                {
                    myProcess.StartInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Tools.PluginPath, LogFileName));
                    myProcess.StartInfo.UseShellExecute = true;
                    myProcess.Start();
                }
            }
            catch { }
        }
        /// <summary>
        /// The message is built before the file is emptied, and it names the active level only when
        /// some logging flag is set. Exceptions, including those from the write, are swallowed.
        /// </summary>
        public static void ClearLogFile()
        {
            try
            {
                var text = LogName + ":Logger [Logfile cleared";
                if (ShouldILog)
                {
                    text += ", logging level " + LogLevel() + " active]";
                }
                else
                {
                    text += "]";
                }
                File.WriteAllText(Path.Combine(Tools.PluginPath, LogFileName), string.Empty);
                Log(MyTracingLevel.INFO, text);
            }
            catch { }
        }

        /// <summary>
        /// Maps the highest active flag to the library's level name. For example, level 2 without
        /// level 3 gives "Insane".
        /// </summary>
        private static void UpdateBarRaiderLogger()
        {
            if (shouldLogLevel3)
            {
                BarRaider.SdTools.Logger.Instance.SetLogLevel("Extreme");
            }
            else if (shouldLogLevel2)
            {
                BarRaider.SdTools.Logger.Instance.SetLogLevel("Insane");
            }
            else if (shouldLog)
            {
                BarRaider.SdTools.Logger.Instance.SetLogLevel("Extended");
            }
        }

		/// <summary>
		/// Logs around the teardown only while some logging flag is set, disposes the watcher and
		/// stops the sampler if it runs. The flags themselves are left as they are.
		/// </summary>
		public static void CleanUp()
		{
            if (ShouldILog) 
            {
                Log(MyTracingLevel.DEBUG, LogName + ":Logger [CleanUp started]");
            }
			DisposeFileWatcher();
			if (ThreadCountRunning)
			{
                if (ShouldILog)
                {
                    Log(MyTracingLevel.DEBUG, LogName + ":Logger [Thread count stopped]");
                }
			    ThreadCpuSampler.Stop();
			}
            if (ShouldILog)
            {
                Log(MyTracingLevel.DEBUG, LogName + ":Logger [CleanUp finished]");
            }
		}
    }
}
