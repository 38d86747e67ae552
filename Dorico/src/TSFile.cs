using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Dorico
{
    /// <summary>
    /// System file
    /// </summary>
    internal class TSFile : IDisposable
    {
        public delegate void FileChanged(string path);
        public delegate void FileChanged2(WatcherChangeTypes ct, string file, string oldFile = "");
        public event FileChanged FileChangedEvent;
        public event FileChanged2 FileChangedEvent2;

        public string Path = string.Empty;
        public string TemporaryContent = string.Empty;
        public bool IsFound = false;
        private string HashAtLastRead;
        public bool DoMonitor;
        private const int MonitorIntervalMs = 1000;
        private CancellationTokenSource monitoringToken;
        private Thread monitoringThread = null;
        private int fileLength = 0;
        private DateTime lastWriteTime = DateTime.MinValue;

        /// <summary>
        /// Create a TSFile
        /// </summary>
        /// <param name="filename">Filename, orginally with % if guide or content file</param>
        /// <param name="createFileWatcherIfFound">Monitor file if we find it</param>
        /// <param name="createFileWatcherIfNotFound">Monitor the path even tho we don't find the file (because we hope it will be created)</param>
        /// <param name="warnIfNotFound">Write a warning if we don't find it</param>
        public TSFile(string filename, bool createFileWatcherIfFound = true, bool createFileWatcherIfNotFound = false, bool warnIfNotFound = true)
        {
            Path = filename;

            if (!string.IsNullOrWhiteSpace(Path)) Initialize(createFileWatcherIfFound, createFileWatcherIfNotFound, warnIfNotFound);
        }

        /// <summary>
        /// The watcher flags are not used here; polling is started whether or not the file exists,
        /// and IsFound is set only once.
        /// </summary>
        public void Initialize(bool createFileWatcherIfFound, bool createFileWatcherIfNotFound, bool warnIfNotFound)
        {
            try
            {
                IsFound = File.Exists(Path);

                StartMonitoring();
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, $"TSFile:Initialize [Exception locating file '{Path}' : {ex}]");
            }
        }

        private void StartMonitoring()
        {
            monitoringToken = new CancellationTokenSource();
            monitoringThread = new Thread(MonitorFile);
            monitoringThread.Start(monitoringToken.Token);
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TSFile:StartMonitoring [Monitoring started]");
        }

        private void StopMonitoring()
        {
            monitoringToken?.Cancel();
            monitoringThread?.Join();
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TSFile:StopMonitoring [Monitoring stopped]");
        }

        /// <summary>
        /// Polls once per interval on its own thread; a change is detected by comparing the UTC
        /// last write time, so the first pass that finds the file reads and raises the events
        /// because the stored time starts at DateTime.MinValue.
        /// </summary>
        private void MonitorFile(object token)
        {
            CancellationToken ct = (CancellationToken)token;
            while (true)
            {
                try
                {
                    // With DoMonitor false the thread keeps sleeping and checking for cancellation
                    // but never touches the file.
                    if (DoMonitor)
                    {
                        // Check if the file has changed. A file that isn't there yet is
                        // checked again on the next pass, and a failed read is tried again too.
                        FileInfo fi = new FileInfo(Path);
                        if (fi.Exists && fi.LastWriteTimeUtc != lastWriteTime)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TSFile:MonitorFile [File changed, time: {fi.LastWriteTimeUtc}]");
                            Read(); // Update internal content
                            lastWriteTime = fi.LastWriteTimeUtc;
                            FileChangedEvent?.Invoke(Path);
                            FileChangedEvent2?.Invoke(WatcherChangeTypes.Changed, Path, Path);
                        }
                    }
                    // Sleep for 1 second (unless cancelled)
                    WaitHandle.WaitAny(new[] { ct.WaitHandle }, TimeSpan.FromMilliseconds(MonitorIntervalMs));
                    // Cancellation is checked after the wait, so StopMonitoring's Join returns
                    // within about one interval.
                    if (ct.IsCancellationRequested)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "TSFile:MonitorFile [Thread stop]");
                        return;
                    }
                }
                catch (ThreadAbortException te)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.WARN, "TSFile:MonitorFile [WaitAny.ThreadAbortException: " + te.ToString() + "]");
                    return;
                }
                catch (InvalidOperationException) // This is the "normal" exception that will be thrown. So we just return.
                {
                    return;
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.WARN, "TSFile:MonitorFile [WaitAny.Exception: " + ex.ToString() + "]");
                    // Monitoring goes on after the interval, unless it was cancelled meanwhile.
                    if (ct.WaitHandle.WaitOne(MonitorIntervalMs)) return;
                }
            }
        }

        /// <summary>
        /// Read file content
        /// </summary>
        public string Read()
        {
            string text = string.Empty;
            if (!string.IsNullOrWhiteSpace(Path))
            {
                int retryCount = 0;
                // Up to five attempts; only the sharing violation HRESULT is retried, with 100 ms
                // between tries, so a lock lasting over about 400 ms rethrows to the caller.
                while (retryCount < 5)
                {
                    try
                    {
                        text = ReadFileBypassLock(Path);
                        if (retryCount > 0)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TSFile:Read [{Path} successfully read after {retryCount} attempts.]");
                        }

                        break; // Read is successful
                    }
                    catch (IOException ioex)
                    {
                        // File is being used by another process, wait for some time before retrying
                        if (ioex.HResult == -2147024864) // 0x80070020
                        {
                            if (retryCount < 4)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TSFile:Read [{Path} locked, retrying...]");
                                Thread.Sleep(100); // Wait for 100ms before retrying
                            }
                            else
                            {
                                MyLogger.Log(TracingLevel.ERROR, $"TSFile:Read [{Path} cannot be read due to file lock.]");
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    retryCount++;
                }
            }
            // The hash and TemporaryContent are updated even for an empty path, where both reflect
            // an empty string.
            using (SHA256 sha256 = SHA256.Create())
            {
                HashAtLastRead = GetHash(sha256, text);
            }
            TemporaryContent = text;
            return text;
        }

        /// <summary>
        /// Read file content, this version bypasses file locking if possible.
        /// </summary>
        /// <param name="filePath">Path of the file to be read</param>
        public string ReadFileBypassLock(string filePath)
        {
            using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }


        /// <summary>
        /// Lowercase hex of the UTF-8 bytes; SHA-256 gives 64 characters.
        /// </summary>
        static string GetHash(HashAlgorithm hashAlgorithm, string input)
        {

            // Convert the input string to a byte array and compute the hash.
            byte[] data = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            var sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        // Verify a hash against a string.
        static bool VerifyHash(HashAlgorithm hashAlgorithm, string input, string hash)
        {
            // Hash the input.
            var hashOfInput = GetHash(hashAlgorithm, input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // Case is ignored so uppercase hex hashes also match.
            return comparer.Compare(hashOfInput, hash) == 0;
        }




        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Cancels and joins the polling thread before marking disposed, so no events
                    // fire after Dispose returns.
                    StopMonitoring();
                    
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TSFile:Dispose [Disposed]");
                }
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion


    }
}
