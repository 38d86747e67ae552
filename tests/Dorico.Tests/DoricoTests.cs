/*
 * Runs the plugin end to end against a local Dorico server, checking pairing, reconnection, what
 * the property inspector is sent and which commands a key press makes Dorico run. The constructor
 * starts a fresh DoricoServer, whose reported requests collect in requests, and Dispose ends it;
 * tests that need a refusing or restarted server replace it in the field. Each PluginRun is driven
 * with the StreamDeckHost's typed commands through Do and Set, and the tests wait for plugin
 * messages with WaitFor, for inspector payloads with WaitForPI, and for other conditions with
 * Until. The pairing token is read from the plugin's global settings file, and the commands Dorico
 * ran are read from its application log.
 */
using System.Collections.Concurrent;
using DoricoHost;
using Newtonsoft.Json.Linq;

namespace Dorico.Tests
{
    /// <summary>
    /// The jobs that talk to Dorico, here its stand-in on 127.0.0.1:4560.
    /// </summary>
    public sealed class DoricoTests : IDisposable
    {
        /// <summary>
        /// Receives every request text DoricoServer reports; a concurrent queue lets a test scan it
        /// with Any while further requests may still be added.
        /// </summary>
        private readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
        /// <summary>
        /// Not readonly, because some tests dispose this server and put a new one in its place.
        /// </summary>
        private DoricoServer dorico;

        public DoricoTests()
        {
            // The first argument is false here;
            // RefusedTokenIsDroppedAndTheInspectorAsksToConfirmThePopup passes true, and the
            // plugin then asks for the popup in Dorico to be confirmed.
            dorico = new DoricoServer(false, requests.Enqueue);
            dorico.Start();
        }

        public void Dispose() => dorico.Dispose();

        private static string Token(PluginRun run)
        {
            try
            {
                // Null means no file yet or a half-written one, while an empty string is what the
                // tests expect once a refused token has been dropped, so callers can tell the two
                // apart.
                return (string)JObject.Parse(File.ReadAllText(run.GlobalSettingsPath))["DoricoGUID"];
            }
            catch (Exception ex) when (ex is IOException or Newtonsoft.Json.JsonException)
            {
                // Missing, or being written.
                return null;
            }
        }

        private static string[] Names(JToken list) => list.Select(i => (string)i["Name"]).ToArray();

        /// <summary>
        /// Every log line must contain "Executing command: ", or indexing [1] throws; "...
        /// Executing command: Edit.Undo" gives "Edit.Undo".
        /// </summary>
        private static string[] LoggedCommands() => File.ReadAllLines(DoricoServer.ApplicationLog).Select(l => l.Split("Executing command: ")[1]).ToArray();

        /// <summary>
        /// Starts the plugin and waits until it has paired with Dorico.
        /// </summary>
        private static PluginRun Connected(string action = "se.torrenia.dorico.commandlist", string settings = "")
        {
            var run = new PluginRun().Start(action, settings);
            // Both null and an empty token keep Until waiting, so this returns only once a real
            // token has been stored.
            PluginRun.Until(() => !string.IsNullOrEmpty(Token(run)));
            return run;
        }

        [Fact]
        public void PairingStoresTheTokenReconnectsWithItAndPairsAgainWhenDoricoRefusesIt()
        {
            string home, token;
            using (var run = Connected())
            {
                home = run.Home;
                token = Token(run);
                // "quit" closes the plugin's socket and the wait lets the process end, so the
                // second run in the same home starts from the token this run saved.
                run.Do("quit");
                run.Host.Plugin.WaitForExit(15000);
            }
            // Cleared so the checks below see only the second run's requests.
            requests.Clear();
            using (var run = new PluginRun(home).Start())
            {
                PluginRun.Until(() => requests.Any(r => r.Contains("\"connect\"") && r.Contains(token)));
                // With a stored token, the reconnect is expected to send only a connect carrying
                // that token and no request mentioning sessiontoken.
                Assert.DoesNotContain(requests, r => r.Contains("sessiontoken"));
                Assert.Equal(token, Token(run));

                // Dorico forgets its tokens when it restarts.
                dorico.Dispose();
                dorico = new DoricoServer(false, requests.Enqueue);
                dorico.Start();
                // A restarted server no longer knows the token, so the plugin is expected first to
                // empty the stored token and then to store a new, different one.
                PluginRun.Until(() => Token(run) == string.Empty);
                PluginRun.Until(() => !string.IsNullOrEmpty(Token(run)) && Token(run) != token);
            }
        }

        [Fact]
        public void InspectorShowsTheConnectionAndReconnectsOnRecon()
        {
            using var run = Connected();
            // A sendToPlugin payload whose x is propertyInspectorPresent makes the plugin send its
            // inspector state; "pa" is the field that carries the connection text.
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            run.WaitForPI(p => ((string)p["pa"]).Contains("Connected to Dorico Pro 5.1.0"));
            // The recon key in a payload makes the plugin reconnect; the text goes to
            // "Reconnecting" and then back to "Connected".
            run.Do("send k1 {\"recon\":\"\"}");
            run.WaitForPI(p => ((string)p["pa"]).Contains("Reconnecting to Dorico"));
            run.WaitForPI(p => ((string)p["pa"]).Contains("Connected to Dorico Pro 5.1.0"));
        }

        [Fact]
        public void RefusedTokenIsDroppedAndTheInspectorAsksToConfirmThePopup()
        {
            dorico.Dispose();
            dorico = new DoricoServer(true, requests.Enqueue);
            dorico.Start();
            using var run = new PluginRun();
            Directory.CreateDirectory(Path.GetDirectoryName(run.GlobalSettingsPath));
            // A token the refusing server does not know is written before the plugin starts, so
            // its first connect uses it.
            File.WriteAllText(run.GlobalSettingsPath, "{\"DoricoGUID\":\"unknown\"}");
            run.Start();
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            // The prompt is expected in "em" and the status in "pa", and the stored token must end
            // up empty.
            var status = run.WaitForPI(p => ((string)p["em"]).Contains("Please confirm the popup in Dorico"));
            Assert.Contains("Not connected to Dorico.", (string)status["pa"]);
            Assert.Equal(string.Empty, Token(run));
        }

        [Fact]
        public void PressSendsTheListInOrderAndStopsAtTheFirstRefusedCommand()
        {
            // Commands are numbered from 1, so Bad.Command is "Command 4"; "wait 300" is a pause
            // rather than a command, and Edit.SelectAll comes after the refusal, so it is never
            // sent.
            using var run = Connected(settings: "{\"cmd\":[\"Edit.Undo\",\"wait 300\",\"Edit.Redo\",\"Bad.Command\",\"Edit.SelectAll\"]}");
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            run.Do("press k1");
            var status = run.WaitForPI(p => ((string)p["em"]).Contains("Command 4 =>"));
            Assert.Contains("Command 4 => Unknown command 'Bad.Command'", (string)status["em"]);
            Assert.Contains("Command sending has been canceled.", (string)status["em"]);
            run.WaitFor(m => (string)m["event"] == "showAlert");

            Assert.Equal(["Edit.Undo", "Edit.Redo"], LoggedCommands());
            // The first 23 characters of a log line are its timestamp with milliseconds, so the
            // gap between Edit.Undo and Edit.Redo shows the 300 ms wait.
            var times = File.ReadAllLines(DoricoServer.ApplicationLog).Select(l => DateTime.Parse(l[..23])).ToArray();
            Assert.True(times[1] - times[0] >= TimeSpan.FromMilliseconds(300));
        }

        [Fact]
        public void PressWithNoCommandsAlertsAndSsobShowsOkAfterSuccess()
        {
            // A list holding only a blank entry counts as no commands, and ssob true makes a
            // successful press end with showOk.
            using var run = Connected(settings: "{\"ssob\":true,\"cmd\":[\" \"]}");
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            run.Do("press k1");
            run.WaitForPI(p => ((string)p["em"]).Contains("No commands to send to Dorico have been defined."));
            run.WaitFor(m => (string)m["event"] == "showAlert");

            // The host merges these settings with arrays replaced, so cmd becomes exactly
            // ["Edit.Undo"].
            run.Do("settings k1 {\"cmd\":[\"Edit.Undo\"]}");
            run.Do("press k1");
            run.WaitFor(m => (string)m["event"] == "showOk");
        }

        [Fact]
        public void CommandListInspectorShowsLevelsOneToThreeAndTheParameters()
        {
            using var run = Connected();
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            // l2 stays empty until Dorico's command list has been read, so this waits for it.
            var pi = run.WaitForPI(p => p["l2"]?.HasValues == true);
            Assert.Equal(["Edit", "File", "NoteInput", "Play", "Window"], Names(pi["l2"]));

            run.Set("{\"sl2\":\"NoteInput\"}");
            pi = run.WaitForPI(p => (string)p["sl2"] == "NoteInput");
            // With no level 3 group chosen, l4 lists the first l3 group's commands (Tuplet), and
            // param describes that selection.
            Assert.Equal(["Tuplet", "Enter", "Note Value", "Pitch"], Names(pi["l3"]));
            Assert.Equal(["NoteInput.Tuplet.Start", "NoteInput.Tuplet.End"], pi["l4"].Select(i => (string)i["InternalName"]));
            Assert.Contains("Definition", (string)pi["param"]);

            run.Set("{\"sl3\":\"NoteInput.Pitch\"}");
            pi = run.WaitForPI(p => (string)p["sl3"] == "NoteInput.Pitch");
            // NoteInput.Pitch has no level 4 commands, so l4 is empty, and param lists the
            // required parameter before the optional ones.
            Assert.Empty(pi["l4"]);
            Assert.Matches("Required:.*Pitch.*Optional:.*OctaveValue.*AddToChord", (string)pi["param"]);
        }

        [Fact]
        public void CopyToList2AddsTheSelectedCommandWithItsParameters()
        {
            using var run = Connected();
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            run.WaitForPI(p => p["l2"]?.HasValues == true);
            run.Set("{\"sl2\":\"NoteInput\"}");
            run.WaitForPI(p => (string)p["sl2"] == "NoteInput");
            run.Set("{\"sl3\":\"NoteInput.Pitch\"}");
            run.WaitForPI(p => (string)p["sl3"] == "NoteInput.Pitch");
            run.Do("send k1 {\"copyToList2\":\"\"}");
            // copyToList2 appends the selected command to cmd, with its required parameters as
            // <value>; the count of 1 and then 2 shows that the second copy is added rather than
            // replacing the first.
            var saved = run.WaitFor(m => (string)m["event"] == "setSettings" && m["payload"]["cmd"].Count() == 1);
            Assert.Equal("NoteInput.Pitch?Pitch=<value>", (string)saved["payload"]["cmd"][0]);

            // With iop true, the optional parameters follow the required one in the copied
            // command.
            run.Set("{\"iop\":true}");
            run.Do("send k1 {\"copyToList2\":\"\"}");
            saved = run.WaitFor(m => (string)m["event"] == "setSettings" && m["payload"]["cmd"].Count() == 2);
            Assert.Equal("NoteInput.Pitch?Pitch=<value>&OctaveValue=<value>&AddToChord=<value>", (string)saved["payload"]["cmd"][1]);
        }

        [Fact]
        public void RecentCommandsAreTheLogsNewestFirstEachOnceWithoutAutoSaveAndFollowTheLog()
        {
            // Dorico's folder is there, its log not yet; two keys follow it.
            using var run = new PluginRun();
            // Only the folder is created, so the plugin starts with no log and must pick the log
            // up once it is written.
            Directory.CreateDirectory(Path.GetDirectoryName(DoricoServer.ApplicationLog));
            run.Start();
            run.Do("appear se.torrenia.dorico.commandlist k2");
            run.Do("send k2 {\"x\":\"propertyInspectorPresent\"}");
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            // Waits for the first inspector payload, so the log is written only after the plugin
            // is already following the folder.
            run.WaitForPI(p => true);
            File.WriteAllLines(DoricoServer.ApplicationLog,
            [
                "2026-01-01 10:00:00.000 Executing command: Edit.Undo",
                "2026-01-01 10:00:01.000 Executing command: File.AutoSave",
                "2026-01-01 10:00:02.000 Something else",
                "2026-01-01 10:00:03.000 Executing command: Edit.Redo",
                "2026-01-01 10:00:04.000 Executing command: Edit.Undo",
            ]);
            var pi = run.WaitForPI(p => p["l1"]?.HasValues == true);
            // Reading the five lines newest first gives Undo, Redo, (other), AutoSave, Undo; the
            // non-command line and File.AutoSave are left out, and the second Undo is dropped as a
            // repeat.
            Assert.Equal(["Edit.Undo", "Edit.Redo"], Names(pi["l1"]));

            // k1 still follows the log when k2's inspector closes.
            run.Do("nopi k2");
            File.AppendAllText(DoricoServer.ApplicationLog, "2026-01-01 10:00:05.000 Executing command: NoteInput.Enter\n");
            // Only k1's inspector is still open, so this update shows that the log is still
            // followed after k2's inspector closes.
            pi = run.WaitForPI(p => p["l1"]?.Count() == 3);
            Assert.Equal(["NoteInput.Enter", "Edit.Undo", "Edit.Redo"], Names(pi["l1"]));

            run.Do("send k1 {\"copyToList\":\"\"}");
            var saved = run.WaitFor(m => (string)m["event"] == "setSettings");
            // The saved cmd is Edit.Undo, not the newest entry NoteInput.Enter.
            Assert.Equal(["Edit.Undo"], saved["payload"]["cmd"].Values<string>());
        }

        /// <summary>
        /// Opens the Command key's inspector until Dorico's commands have been read.
        /// </summary>
        private static JObject CommandInspector(PluginRun run)
        {
            // Sends "pi k1" every 500 ms until l1 has values, with no limit on the number of
            // attempts.
            while (true)
            {
                run.Do("pi k1");
                var pi = run.WaitForPI(p => true);
                if (pi["l1"].HasValues) return pi;
                Thread.Sleep(500);
            }
        }

        [Fact]
        public void CommandKeyInspectorShowsLevelsOneToThree()
        {
            using var run = Connected("se.torrenia.dorico.command");
            var pi = CommandInspector(run);
            Assert.Equal(["Edit", "File", "NoteInput", "Play", "Window"], Names(pi["l1"]));
            // For the first level 1 group, Edit, both shl2 and shl3 are true, l2 holds Edit's
            // entries and l3 holds the commands of its first entry, Pitch.
            Assert.True((bool)pi["shl2"]);
            Assert.Equal(["Pitch", "Undo", "Redo", "Select All"], Names(pi["l2"]));
            Assert.True((bool)pi["shl3"]);
            Assert.Equal(["Edit.Pitch.RaiseByStep", "Edit.Pitch.LowerByStep"], pi["l3"].Select(i => (string)i["InternalName"]));

            run.Set("{\"sl2\":\"Edit.Undo\"}");
            pi = run.WaitForPI(p => (string)p["sl2"] == "Edit.Undo");
            // Edit.Undo has no third level, so shl3 turns false.
            Assert.False((bool)pi["shl3"]);

            // Another level 1 group: the page still sends the old level 2 and 3 selections.
            run.Set("{\"sl1\":\"NoteInput\"}");
            pi = run.WaitForPI(p => (string)p["sl1"] == "NoteInput");
            // After the group change, sl2 is expected to become the first entry of the new l2 and
            // sl3 NoteInput.Tuplet.Start.
            Assert.Equal((string)pi["l2"][0]["InternalName"], (string)pi["sl2"]);
            Assert.Equal("NoteInput.Tuplet.Start", (string)pi["sl3"]);
        }

        [Fact]
        public void CommandKeySendsTheSelectedCommandAndAlertsWithoutOne()
        {
            using var run = Connected("se.torrenia.dorico.command", "{\"sl1\":\"Edit\",\"sl2\":\"Edit.Undo\"}");
            CommandInspector(run);
            run.Do("press k1");
            // The log file appears only once Dorico has run a command, so this waits for it before
            // the log is read.
            PluginRun.Until(() => File.Exists(DoricoServer.ApplicationLog));
            Assert.Equal(["Edit.Undo"], LoggedCommands());
            // The second argument is WaitFor's limit; the expected TimeoutException shows that no
            // showAlert came for k1.
            Assert.Throws<TimeoutException>(() => run.WaitFor(m => (string)m["event"] == "showAlert", 1));

            run.Do("appear se.torrenia.dorico.command k2");
            // k2 appears with no settings and so has no selected command, and its press is
            // expected to give showAlert for k2.
            run.Do("press k2");
            run.WaitFor(m => (string)m["event"] == "showAlert" && (string)m["context"] == "k2");
        }

        [Fact]
        public void DoricoTrafficIsLoggedAtLevelTwoAndItsMessagesAtLevelThree()
        {
            using var run = new PluginRun();
            string trigger = Path.Combine(run.Folder, "EnableLogging.txt");
            // EnableLogging.txt in the plugin's folder sets the logging level: level2 logs
            // DoricoNet Information lines but no Trace lines, and rewriting the file to level3
            // adds Trace lines with each message sent to Dorico.
            File.WriteAllText(trigger, "level2");
            run.Start(settings: "{\"cmd\":[\"Edit.Undo\"]}");
            PluginRun.Until(() => run.LogText.Contains("DoricoNet:Information [[DoricoRemote] Session with Dorico started]"));
            Assert.DoesNotContain("DoricoNet:Trace", run.LogText);

            Thread.Sleep(400);
            File.WriteAllText(trigger, "level3");
            PluginRun.Until(() => run.LogText.Contains("logging level 3 started"));
            run.Do("press k1");
            PluginRun.Until(() => run.LogText.Contains("DoricoNet:Trace [[DoricoRemote] Sent: {\"message\":\"command\",\"command\":\"Edit.Undo\"}]"));
        }
    }
}
