/*
 * Drives the command-list action's property inspector through a PluginRun, checking the saved
 * settings, the payloads sent back to the page and the system clipboard. Each test first announces
 * the inspector, because the list's save is held back while the inspector is open.
 */
namespace Dorico.Tests
{
    /// <summary>
    /// The command list's inspector without Dorico: editing the list and the options, and the
    /// clipboard.
    /// </summary>
    public class InspectorTests
    {
        private static PluginRun WithInspector()
        {
            // Announcing the inspector makes the plugin save its settings and send the page a
            // payload. Both are awaited, so later waits only see messages that come after them.
            var run = new PluginRun().Start();
            run.Do("send k1 {\"x\":\"propertyInspectorPresent\"}");
            run.WaitFor(Saved);
            run.WaitForPI(p => true);
            return run;
        }

        private static bool Saved(Newtonsoft.Json.Linq.JObject m) => (string)m["event"] == "setSettings";

        [Fact]
        public void ListEditsAreSavedWhenTheInspectorClosesAndOtherSettingsAtOnce()
        {
            using var run = WithInspector();
            run.Set("{\"cmd\":[\"Edit.Undo\",\"Edit.Redo\"]}");
            // A one-second wait must time out, because a change to the list alone is not saved
            // while the inspector stays open.
            Assert.Throws<TimeoutException>(() => run.WaitFor(Saved, 1));
            // Closing the inspector releases the list save that was held back.
            run.Do("nopi k1");
            Assert.Equal(["Edit.Undo", "Edit.Redo"], run.WaitFor(Saved)["payload"]["cmd"].Values<string>());

            // Other settings are not held back: this one must be saved within two seconds.
            run.Set("{\"ssob\":true}");
            Assert.True((bool)run.WaitFor(Saved, 2)["payload"]["ssob"]);

            // The chosen tab is kept, so the payload that names the log-file page still carries
            // it.
            run.Do("send k1 {\"Tab\":\"tab3\"}");
            run.Do("send k1 {\"LogFileInformation\":\"\"}");
            var pi = run.WaitForPI(p => (string)p["spw"] == "LogFileInformation.html");
            Assert.Equal("tab3", (string)pi["stab"]);
        }

        [Fact]
        public void CopyPutsTheListOnTheClipboardAndCB2ListReadsItBack()
        {
            using var run = WithInspector();
            run.Set("{\"cmd\":[\"Edit.Undo\",\"wait 100\"]}");
            run.Do("send k1 {\"Copy\":\"l2cb\"}");
            // Copy joins the list with the platform newline, so two entries give "Edit.Undo", a
            // newline, then "wait 100".
            PluginRun.Until(() => TextCopy.ClipboardService.GetText() == "Edit.Undo" + Environment.NewLine + "wait 100");

            TextCopy.ClipboardService.SetText("File.Save" + Environment.NewLine + "Edit.Redo");
            // CB2List splits the clipboard text on newlines into a new list and saves it.
            run.Do("send k1 {\"CB2List\":\"\"}");
            Assert.Equal(["File.Save", "Edit.Redo"], run.WaitFor(Saved)["payload"]["cmd"].Values<string>());
        }
    }
}
