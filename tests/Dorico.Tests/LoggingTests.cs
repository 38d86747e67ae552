/*
 * Checks how the plugin's log follows the command list's el setting, a ClearLog press and the
 * EnableLogging.txt file in the plugin folder, by re-reading pluginlog.txt as it grows.
 * PresentLines counts the debug lines that an inspector announcement leaves; these appear while
 * el's logging is on and stop once it is off. Write spaces out edits of the trigger file and waits
 * for the log line that each edit should produce. The last test calls ThreadCpuSampler directly in
 * the test process instead of through the plugin.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;

namespace Dorico.Tests
{
    /// <summary>
    /// Logging control through the command list ("el", ClearLog) and EnableLogging.txt.
    /// </summary>
    public class LoggingTests
    {
        private static string TriggerFile(PluginRun run) => Path.Combine(run.Folder, "EnableLogging.txt");

        /// <summary>
        /// A DEBUG line that the command list writes when its inspector appears.
        /// </summary>
        private static int PresentLines(PluginRun run)
        {
            // Each call adds one announcement and returns the running total, so a total that stays
            // equal across a call shows the line is no longer logged.
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            run.WaitForPI(p => true);
            return Regex.Matches(run.LogText, "propertyInspectorPresent").Count;
        }

        /// <summary>
        /// The trigger file's content is read at most once in 300 ms, so edits are spaced.
        /// </summary>
        private static void Write(PluginRun run, string content, string expectedLine)
        {
            // Counting the matches before writing lets a repeated line, such as a second "level 3
            // started", still be seen as new.
            int before = Regex.Matches(run.LogText, Regex.Escape(expectedLine)).Count;
            // Sleeping past the 300 ms read interval makes sure the new content isn't skipped.
            Thread.Sleep(400);
            File.WriteAllText(TriggerFile(run), content);
            PluginRun.Until(() => Regex.Matches(run.LogText, Regex.Escape(expectedLine)).Count > before);
        }

        [Fact]
        public void ElCreatesAndDeletesTheTriggerFileAndDebugLinesFollowIt()
        {
            using var run = new PluginRun().Start();
            // Before el is set, the announcement writes no debug line at all.
            Assert.Equal(0, PresentLines(run));

            run.Set("{\"el\":true}");
            // Setting el creates the trigger file and starts level 2.
            PluginRun.Until(() => File.Exists(TriggerFile(run)) && run.LogText.Contains("logging level 2 started"));
            PluginRun.Until(() => PresentLines(run) > 0);

            run.Set("{\"el\":false}");
            PluginRun.Until(() => !File.Exists(TriggerFile(run)) && run.LogText.Contains("logging level 2 ended"));
            // Once el is off, another announcement adds no line, so the total must stay the same.
            int lines = Regex.Matches(run.LogText, "propertyInspectorPresent").Count;
            Assert.Equal(lines, PresentLines(run));
        }

        [Fact]
        public void TriggerFileContentSetsTheLevelAndItsEditsAreFollowed()
        {
            using var run = new PluginRun();
            // Content written before Start sets the level the plugin begins with.
            File.WriteAllText(TriggerFile(run), "level3");
            run.Start();
            PluginRun.Until(() => run.LogText.Contains("logging level 3 started"));
            Write(run, "level2", "logging level 2 started");
            // Content with no level word in it ends level 2.
            Write(run, "debug", "logging level 2 ended");
            Write(run, "level3", "logging level 3 started");

            // Renamed away, the file no longer holds any level on.
            File.Move(TriggerFile(run), Path.Combine(run.Folder, "Disabled.txt"));
            // The log names the rename as the reason the level ended, and the next inspector
            // payload shows el as false.
            PluginRun.Until(() => run.LogText.Contains("ended (rename)"));
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            run.WaitForPI(p => p["el"]?.Value<bool>() == false);
        }

        [Fact]
        public void ClearLogLeavesOnlyItsOwnLine()
        {
            using var run = new PluginRun().Start();
            PluginRun.Until(() => run.LogText.Contains("Dorico:Logger [Started"));
            // ClearLog empties the file and then writes its own line, so the startup line
            // disappears and only the cleared line remains after Trim.
            run.Do("send k1 {\"ClearLog\":\"\"}");
            PluginRun.Until(() => !run.LogText.Contains("Started"));
            Assert.Equal("Dorico:Logger [Logfile cleared]", run.LogText.Trim());
        }

        [Fact]
        public void CpuInTheTriggerFileReportsThreadsEveryTenSecondsUntilItIsTakenOut()
        {
            using var run = new PluginRun();
            File.WriteAllText(TriggerFile(run), "level2");
            run.Start();
            PluginRun.Until(() => run.LogText.Contains("logging level 2 started"));
            // Adding cpu to the content starts the thread reports; the first report may take up to
            // 15 seconds.
            Write(run, "level3 cpu", "Thread count started");
            PluginRun.Until(() => run.LogText.Contains("Top threads by CPU"), 15);

            // Removing cpu stops the reports. Eleven seconds is longer than one ten-second
            // interval, so no report may follow the stop line.
            Write(run, "level2", "Thread count stopped");
            Thread.Sleep(11000);
            var afterStop = run.LogText.Split("Thread count stopped")[1];
            Assert.DoesNotContain("Top threads by CPU", afterStop);
        }

        [Fact]
        public void SamplerNamesThreadsInItsReportAndStopEndsItsSession()
        {
            var reports = new ConcurrentQueue<string>();
            using var done = new ManualResetEventSlim();
            // The thread names itself and then blocks, so it is still alive when the sampler
            // reports.
            new Thread(() => { ThreadCpuSampler.NameCurrentThread("named"); done.Wait(); }).Start();
            // Reports go straight into the queue, one sampling interval per second.
            ThreadCpuSampler.Start(TimeSpan.FromSeconds(1), 100, reports.Enqueue);
            PluginRun.Until(() => reports.Any(r => r.Contains("named")));
            done.Set();

            var watch = Stopwatch.StartNew();
            // The time limit checks that Stop returns without waiting much longer than one pending
            // one-second interval.
            ThreadCpuSampler.Stop();
            Assert.True(watch.ElapsedMilliseconds < 1500, $"Stop took {watch.ElapsedMilliseconds} ms");
        }
    }
}
