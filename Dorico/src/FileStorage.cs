/*
 * Packs the plugin log, and a Stream Deck log when one is found, into an in-memory zip with user
 * names in user-folder paths masked. It posts the zip as a multipart form to an upload handler and
 * reports the outcome as an UploadResult. The result's ID, made when the result is created, names
 * the archive, so the upload can be referred to by it. Each failure path (missing plugin log,
 * not-found status, unreadable reply, server refusal or exception) returns a result with Success
 * false and a message instead of throwing. ObscureUserID is applied to each log's text before it
 * enters the archive.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BarRaider.SdTools;
using StreamDeckLogger;

namespace Dorico
{
    /// <summary>
    /// Provides utilities for uploading local log files to a remote file storage service.
    /// </summary>
    public static class FileStorage
    {
        /// <summary>
        /// Zips the plugin log file and, when present, the StreamDeck log file (with user names
        /// in user paths obscured) and uploads the archive to the log upload handler.
        /// The StreamDeck log file is read with FileShare.ReadWrite so it may be in use by another process.
        /// </summary>
        /// <returns>
        /// An <see cref="UploadResult"/> with the success status, a message and the ID used as the archive name.
        /// </returns>
        public static async Task<UploadResult> UploadLogFileHttpAsync(String contextID)
        {
            // Created first so that its ID exists for the archive name and every early return
            // carries a message.
            UploadResult uploadResult = new UploadResult();

            // Paths
            string logFilePath = System.IO.Path.Combine(Tools.PluginPath, "pluginlog.txt");
            string streamDeckLogPath = System.IO.Path.Combine(Tools.StreamLogPath, "StreamDeck.log"); // Only to check if file exists

            // Upload URL; DORICO_LOG_UPLOAD_URL points it elsewhere, e.g. at a server on this machine
            string uploadUrl = Environment.GetEnvironmentVariable("DORICO_LOG_UPLOAD_URL") ?? "https://logs.example/logfiles/upload.php";

            // Only the plugin log is required; without it nothing is uploaded.
            if (!File.Exists(logFilePath))
            {
                uploadResult.Message = "Logfile not found.";

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"FileStorage:UploadLogFile [{contextID} {uploadResult.Message} '{logFilePath}']");
                return uploadResult;
            }

            // Falls back from StreamDeck.log to StreamDeck0.log. An empty path means the archive
            // holds the plugin log alone.
            if (!File.Exists(streamDeckLogPath))
            {
                streamDeckLogPath = System.IO.Path.Combine(Tools.StreamLogPath, "StreamDeck0.log"); // Only to check if file exists
                if (!File.Exists(streamDeckLogPath))
                {
                    streamDeckLogPath = String.Empty;
                }
            }

            try
            {
                // Build zip in memory and upload as `file` with `filename` parameter expected by server
                using (MemoryStream zipStream = new MemoryStream())
                {
                    // leaveOpen keeps zipStream usable after the archive is disposed. Disposal at
                    // the end of this block completes the zip, so the upload must come after it.
                    using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
                    {
                        ZipArchiveEntry logEntry = archive.CreateEntry("pluginlog.txt");
                        using (Stream entryStream = logEntry.Open())
                        using (StreamWriter writer = new StreamWriter(entryStream))
                        {
                            // The whole file is read into memory and masked before writing, so the
                            // entry holds only the masked text.
                            string logText = await File.ReadAllTextAsync(logFilePath).ConfigureAwait(false);
                            string obscured = ObscureUserID(logText);
                            await writer.WriteAsync(obscured).ConfigureAwait(false);
                            await writer.FlushAsync().ConfigureAwait(false);
                        }

                        if (!String.IsNullOrEmpty(streamDeckLogPath))
                        {
                            ZipArchiveEntry streamDeckLogEntry = archive.CreateEntry(Path.GetFileName(streamDeckLogPath));
                            using (Stream entryStream = streamDeckLogEntry.Open())
                            using (StreamWriter writer = new StreamWriter(entryStream))
                            {
                                using (FileStream fileStream = new FileStream(streamDeckLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) // Allow other processes to read/write simultaneously
                                using (StreamReader reader = new StreamReader(fileStream))
                                {
                                    string logText = await reader.ReadToEndAsync().ConfigureAwait(false);
                                    string obscured = ObscureUserID(logText);
                                    await writer.WriteAsync(obscured).ConfigureAwait(false);
                                    await writer.FlushAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    }

                    // Rewinds to the start; otherwise StreamContent would read from the end and
                    // send an empty body.
                    zipStream.Seek(0, SeekOrigin.Begin);

                    using (HttpClient client = new HttpClient())
                    {
                        using (MultipartFormDataContent form = new MultipartFormDataContent())
                        {
                            StreamContent zipContent = new StreamContent(zipStream);
                            zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                            // The 36-character ID plus .zip, used both as the file part's name and
                            // as the separate filename field.
                            string zipFileName = uploadResult.ID + ".zip";
                            form.Add(zipContent, "file", zipFileName);

                            // Add filename param explicitly (some servers expect $_POST['filename'])
                            form.Add(new StringContent(zipFileName), "filename");

                            // API key header expected by the upload handler
                            client.DefaultRequestHeaders.Add("X-API-KEY", "YOUR_API_KEY");
                            HttpResponseMessage response = await client.PostAsync(uploadUrl, form).ConfigureAwait(false);
                            // Only a 404 is treated as a plain failure here. Every other status
                            // goes on to the JSON check, whose success field decides the result.
                            if (response.StatusCode == HttpStatusCode.NotFound)
                            {
                                uploadResult.Message = $"Log file could not be uploaded, {response.StatusCode}";
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"FileStorage:UploadLogFile [{contextID} {uploadResult.Message}]");
                                return uploadResult;
                            }

                            // The server responds with JSON - try to parse it
                            try
                            {
                                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                using (JsonDocument doc = JsonDocument.Parse(json))
                                {
                                    JsonElement root = doc.RootElement;
                                    // A missing success field counts as failure. A success value
                                    // that is not a JSON boolean, or a message that is not a
                                    // string, throws and ends in the catch below.
                                    bool success = root.TryGetProperty("success", out JsonElement successProp) && successProp.GetBoolean();
                                    string serverMessage = root.TryGetProperty("message", out JsonElement msgProp) ? msgProp.GetString() : null;

                                    if (success)
                                    {
                                        MyLogger.Log(TracingLevel.INFO, $"FileStorage:UploadLogFile [{contextID} Upload successful, ID: '{uploadResult.ID}']");
                                        uploadResult.Message = "Upload successful.";
                                        uploadResult.Success = true;
                                        return uploadResult;
                                    }
                                    else
                                    {
                                        // The server's own message is passed on when it gives one.
                                        uploadResult.Message = serverMessage ?? "Upload failed (server did not return success).";
                                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"FileStorage:UploadLogFile [{contextID} {uploadResult.Message}]");
                                        return uploadResult;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Also reached when the body is not valid JSON.
                                uploadResult.Message = "Failed to parse server response";
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"FileStorage:UploadLogFile [{contextID} Exception: {ex}]");
                                return uploadResult;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Uses the inner exception's message when there is one, otherwise the exception's
                // own.
                uploadResult.Message = "Log file could not be uploaded," + (ex.InnerException?.Message ?? ex.Message) + " ";
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"FileStorage:UploadLogFile [{contextID} Exception: {ex}]");
                return uploadResult;
            }
        }

        // Obscure user IDs in local user paths to protect sensitive information when uploading log files.
        private static string ObscureUserID(string text)
        {
            try
            {
                // Null, empty or whitespace text is returned unchanged.
                if (string.IsNullOrWhiteSpace(text)) return text;

                // Windows User paths: C:\Users\username\...
                if (text.Contains(@"C:\Users\", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: in 'C:\Users\bob\log', start is 0, afterUsernameStart is 9 and
                    // nextSlash is 12. firstPart is then the 5 characters '\bob\' from index 8,
                    // and every '\bob\' in the text becomes '\***\', giving 'C:\Users\***\log'.
                    // Only the name at the first match is taken.
                    int start = text.IndexOf(@"C:\Users\", StringComparison.OrdinalIgnoreCase);
                    int afterUsernameStart = start + @"C:\Users\".Length;
                    int nextSlash = text.IndexOf(@"\", afterUsernameStart, StringComparison.OrdinalIgnoreCase);
                    // A name needs at least one character and a following separator. 'C:\Users\\',
                    // or a path that ends right after the name, is left alone.
                    if (nextSlash > afterUsernameStart)
                    {
                        var firstPart = text.Substring(afterUsernameStart - 1, nextSlash - (afterUsernameStart - 1) + 1);
                        text = text.Replace(firstPart, @"\***\");
                    }
                }

                // PowerShell / mixed path with forward slashes: C:/Users/username/...
                if (text.Contains(@"C:/Users/", StringComparison.OrdinalIgnoreCase))
                {
                    int start = text.IndexOf(@"C:/Users/", StringComparison.OrdinalIgnoreCase);
                    int afterUsernameStart = start + @"C:/Users/".Length;
                    int nextForwardSlash = text.IndexOf(@"/", afterUsernameStart, StringComparison.OrdinalIgnoreCase);
                    if (nextForwardSlash > afterUsernameStart)
                    {
                        var firstPart = text.Substring(afterUsernameStart - 1, nextForwardSlash - (afterUsernameStart - 1) + 1);
                        text = text.Replace(firstPart, @"/***/");
                    }
                }

                // macOS user paths: /Users/username/...
                if (text.Contains(@"/Users/", StringComparison.OrdinalIgnoreCase))
                {
                    int start = text.IndexOf(@"/Users/", StringComparison.OrdinalIgnoreCase);
                    int afterUsernameStart = start + @"/Users/".Length;
                    int nextForwardSlash = text.IndexOf(@"/", afterUsernameStart, StringComparison.OrdinalIgnoreCase);
                    if (nextForwardSlash > afterUsernameStart)
                    {
                        var firstPart = text.Substring(afterUsernameStart - 1, nextForwardSlash - (afterUsernameStart - 1) + 1);
                        text = text.Replace(firstPart, @"/***/");
                    }
                }

                // Fallback: handle Windows paths that appear as C:\Users\... but with different mixes
                if (text.Contains(@"\Users\", StringComparison.OrdinalIgnoreCase))
                {
                    // Covers user paths on drives other than C:. After the first case it may find
                    // the masked '\***\' and replace it with itself.
                    int start = text.IndexOf(@"\Users\", StringComparison.OrdinalIgnoreCase);
                    int afterUsernameStart = start + @"\Users\".Length;
                    int nextSlash = text.IndexOf(@"\", afterUsernameStart, StringComparison.OrdinalIgnoreCase);
                    if (nextSlash > afterUsernameStart)
                    {
                        var firstPart = text.Substring(afterUsernameStart - 1, nextSlash - (afterUsernameStart - 1) + 1);
                        text = text.Replace(firstPart, @"\***\");
                    }
                }
            }
            catch
            {
                // If anything goes wrong, just return the original text to avoid data loss.
            }

            // On any exception the text is returned as far as it was masked.
            return text;
        }
    }

    /// <summary>
    /// Represents the result of an upload operation, including success status and a message.
    /// </summary>
    public class UploadResult
    {
        /// <summary>
        /// Stays false unless the server reported success.
        /// </summary>
        public bool Success { get; set; } = false;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// A new GUID in 'D' form (32 hex digits in hyphen-separated groups) for each instance,
        /// read-only, used as the archive's file name.
        /// </summary>
        public string ID { get; } = Guid.NewGuid().ToString("D");
    }
}
