/*
 * Tests the log upload against a local UploadServer created for each test, whose URL is handed to
 * the plugin through an environment variable. Upload appends lines to the plugin's log, presses
 * the upload button and returns the inspector's final status text. UploadedLog opens the zip that
 * the server stored under the reported id. The checks cover the masking of user names in home
 * paths, keeping the log id in the global settings, and the message shown when the log file is
 * missing.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using LogUploadServer;
using Newtonsoft.Json.Linq;

namespace Dorico.Tests
{
    /// <summary>
    /// The command list's "UploadLog", against the log server's stand-in.
    /// </summary>
    public sealed class LogUploadTests : IAsyncLifetime
    {
        private UploadServer server;

        public async Task InitializeAsync()
        {
            // The server keeps uploads in a fresh temp folder and discards its own log messages.
            // The variable is set here, before any PluginRun starts.
            server = await UploadServer.StartAsync(Directory.CreateTempSubdirectory("logs").FullName, _ => { });
            Environment.SetEnvironmentVariable("DORICO_LOG_UPLOAD_URL", server.UploadUrl);
        }

        public async Task DisposeAsync() => await server.DisposeAsync();

        /// <summary>
        /// Uploads a log with the given lines added; the inspector shows the progress, then this
        /// result.
        /// </summary>
        private static string Upload(PluginRun run, params string[] lines)
        {
            // Waits for the logger's start line, so that the appended lines come after it. A
            // missing log file also satisfies the wait, so the not-found case can run.
            PluginRun.Until(() => !File.Exists(run.LogPath) || run.LogText.Contains("Dorico:Logger [Started"));
            if (lines.Length > 0) File.AppendAllLines(run.LogPath, lines);
            run.Do("send k1 {\"UploadLog\":\"\"}");
            // The progress message is awaited first; the next payload whose id no longer shows
            // progress holds the result.
            run.WaitForPI(p => ((string)p["id"]).Contains("Uploading log file, please wait..."));
            return (string)run.WaitForPI(p => !((string)p["id"]).Contains("Uploading log file"))["id"];
        }

        private string UploadedLog(string id)
        {
            // The server names each stored zip after its log id, and the log sits inside it as
            // pluginlog.txt.
            using var zip = ZipFile.OpenRead(Path.Combine(server.Folder, id + ".zip"));
            using var log = new StreamReader(zip.GetEntry("pluginlog.txt").Open());
            return log.ReadToEnd();
        }

        [Fact]
        public void UploadSendsTheObscuredLogAndShowsAndKeepsItsLogId()
        {
            using var run = new PluginRun().Start();
            string shown = Upload(run, @"C:\Users\anna\AppData", "/Users/carl/Library", "C:/Users/bert/Documents");
            // Because .* is greedy, the group takes the last run of 36 hex digits and dashes after
            // the completion text.
            string id = Regex.Match(shown, "Upload complete, Log ID:.*([0-9a-f-]{36})").Groups[1].Value;

            string log = UploadedLog(id);
            // In backslash Windows paths, forward-slash Windows paths and macOS home paths alike,
            // the segment after Users is replaced by three asterisks.
            Assert.Contains(@"C:\Users\***\AppData", log);
            Assert.Contains("/Users/***/Library", log);
            Assert.Contains("C:/Users/***/Documents", log);
            Assert.DoesNotMatch("anna|bert|carl", log);
            // The same id is also written to the global settings file under this run's home
            // folder.
            PluginRun.Until(() => File.ReadAllText(run.GlobalSettingsPath).Contains($"\"LogID\":\"{id}\""));
        }

        [Fact]
        public void UploadKeepsANameWithNoSeparatorAfterItAndReportsAMissingLog()
        {
            using var run = new PluginRun().Start();
            // A name at the end of a line, with no separator after it, is left unmasked.
            string id = Regex.Match(Upload(run, "/Users/dora"), "[0-9a-f-]{36}").Value;
            Assert.Contains("/Users/dora", UploadedLog(id));

            // With the log deleted, the upload reports the missing file instead of an id.
            File.Delete(run.LogPath);
            Assert.Contains("Logfile not found.", Upload(run));
        }
    }
}
