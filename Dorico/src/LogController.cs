/*
 * Tracks the commands recorded in the Dorico application log and notifies attached contexts when
 * that list changes. Each context attaches with an ID and a callback; attaching locates the Dorico
 * folder, opens the log through a TSFile and parses it. The file's change event reparses the log
 * and raises FileChangedEvent to the subscribed callbacks only when the parsed list differs. The
 * log file is released when the last context detaches or the controller is disposed, and
 * GetCommands returns a snapshot taken under the same lock that guards replacement of the list.
 */
using BarRaider.SdTools;
using Dorico.PropertyInspector;

namespace Dorico {
    internal class LogController : SingletonBase<LogController>, IDisposable {
        private const string doricoLogFile = "application.log";
  
        /// <summary>
        /// Distinct commands parsed from the log, most recent first; the list is replaced as a
        /// whole, never edited in place, and only read or written while holding commandLock.
        /// </summary>
        private List<string> commands = [];
        private object commandLock = new();

        /// <summary>
        /// Null until an attach finds the Dorico folder, and null again after the last detach or
        /// Dispose.
        /// </summary>
        internal TSFile? logFile;
        public delegate void FileChanged();
        public event FileChanged? FileChangedEvent;

        private bool isInitialized = false;
        private object initLock = new();

        /// <summary>
        /// Only sets a flag, so calling it again has no further effect.
        /// </summary>
        internal void Initialize() {
            if (!isInitialized) {
                isInitialized = true;
            }
        }
        /// <summary>
        /// IDs of attached contexts; a repeated ID is rejected, so the same context cannot
        /// subscribe its callback twice.
        /// </summary>
        private List<string> attachedIDs = [];
        private int attachedCount => attachedIDs.Count;
        internal void AttachToLogController(string contextID, FileChanged callback) {
            Initialize();
            if (attachedIDs.Contains(contextID)) {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"LogController:AttachToLogController [{contextID} is already attached to LogController]");
            } else {
                attachedIDs.Add(contextID);
                FileChangedEvent += callback;
                // Runs on every new attach, so the watcher is created on first use and recreated
                // if the located folder has changed.
                AttachToLogFile();
                // Right after an add the count is at least one, so this switches monitoring on.
                if (logFile != null) logFile.DoMonitor = attachedCount > 0;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"LogController:AttachToLogController [{contextID} attached to LogController]");
            }
        }
        internal void DetachFromLogController(string contextID, FileChanged callback) {
            if (!attachedIDs.Contains(contextID)) {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"LogController:DetachFromLogController [{contextID} is not attached to LogController]");
            } else {
                attachedIDs.Remove(contextID);
                FileChangedEvent -= callback;
                // The log watcher is released only when no context is attached any more.
                if (attachedCount == 0) DetachFromLogFile();
                // When the last context has left, logFile is already null here, so this only keeps
                // monitoring on while other contexts remain.
                if (logFile!= null) logFile.DoMonitor = attachedCount > 0;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"LogController:DetachFromLogController [{contextID} detached from LogController]");
            }
        }
        private void AttachToLogFile() {
            // The folder lookup is retried on each attach; if it still fails, no file is opened
            // and no commands are loaded.
            if (!DoricoFolder.Instance.IsFound) {
                DoricoFolder.Instance.LocateDoricoFolder();
            }
            if (DoricoFolder.Instance.IsFound) {                            
                bool firstTime = false;
                if (logFile == null) {
                    logFile = new TSFile(Path.Combine(DoricoFolder.Instance.Path, doricoLogFile), true, false, true);
                    logFile.FileChangedEvent += LogFile_FileChangedEvent;
                    firstTime = true;
                }
                // If the folder now resolves elsewhere, the old watcher is unhooked before it is
                // disposed, so its events no longer reach this controller, and then a new one is
                // opened.
                if (Path.GetDirectoryName(logFile.Path) != DoricoFolder.Instance.Path) {
                    logFile.FileChangedEvent -= LogFile_FileChangedEvent;
                    logFile.Dispose();
                    logFile = new TSFile(Path.Combine(DoricoFolder.Instance.Path, doricoLogFile), true, false, true);
                    logFile.FileChangedEvent += LogFile_FileChangedEvent;
                    firstTime = true;
                }
                // Only a newly created watcher is read here; an existing one keeps the list from
                // its earlier reads.
                if (firstTime) {
                    if (logFile.IsFound) {
                        logFile.Read();
                        DecipherDoricoLogFile();
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"LogController:AttachToLogFile [Attached to '{logFile.Path}']");
                    }
                }
            }
        }
        private void DetachFromLogFile() {
            if (logFile != null) {
                logFile.FileChangedEvent -= LogFile_FileChangedEvent;
                logFile.Dispose(); logFile = null;
            }
        }
        private void LogFile_FileChangedEvent(string path) {
            // Subscribers are notified only when the parsed list actually changed, so writes that
            // leave it unchanged, such as autosave lines, raise nothing.
            if (DecipherDoricoLogFile()) FileChangedEvent?.Invoke();
        }

        private bool DecipherDoricoLogFile() {
            List<string> newCommands;
            lock (commandLock) {
                // Keeps the text after the 19-character prefix and drops non-command and
                // File.AutoSave lines. It reverses before Distinct so each command keeps its
                // latest position: lines A, B, A give A, B. A missing file or content yields an
                // empty list.
                newCommands = (logFile?.TemporaryContent?.Split('\n')
                    .Select(line => {
                        int start = line.IndexOf("Executing command: ");
                        if (start > -1) {
                            // Remove "Executing command: " prefix            
                            return line[(start + 19)..]; 
                        } else {
                            return null;
                        }
                    })
                    .Where(command => command != null && !command.StartsWith("File.AutoSave"))
                    .Reverse().Distinct().ToList() ?? [])!;
                // Comparing before assigning lets the file handler skip notifying when nothing
                // changed.
                if (!commands.SequenceEqual(newCommands)) {
                    commands = newCommands;

                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"LogController:DecipherLogFile [File changed, number of entries: {commands.Count}]");
                    return true;
                } else return false;
            }
        }
        internal List<DisplayItem> GetCommands() {
            lock (commandLock) {
                // A new list is built so callers never hold a reference to commands while it is
                // being swapped; each command serves as both of the first two DisplayItem values.
                List<DisplayItem> ret = new List<DisplayItem>();
                foreach (string s in commands) {
                    ret.Add(new DisplayItem(s, s, ""));
                }
                return ret;
            }
        }

        #region IDisposable
        private bool disposedValue;

        protected virtual void Dispose(bool disposing) {
            // disposedValue makes repeated Dispose calls do nothing.
            if (!disposedValue) {
                if (disposing) {
                    DetachFromLogFile();
                    // Contexts still attached at this point stop receiving file changes because
                    // the watcher is gone; this is only logged.
                    if (attachedCount > 0) {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"LogController:Dispose [Attached count is {attachedCount}]");
                    }
                }
                disposedValue = true;
            }
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable
    }
}
