/*
 * Tests starting the plugin through PluginRun: a run logs its start and exits with code 0 after
 * "quit", and a WaitForDebug.txt file in the run folder keeps the start pending while the log
 * reports waiting for a debugger.
 */
namespace Dorico.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginRegistersLogsItsStartAndExitsWhenTheConnectionEnds()
        {
            using var run = new PluginRun().Start();
            PluginRun.Until(() => run.LogText.Contains("Dorico:Logger [Started"));
            run.Do("quit");
            Assert.True(run.Host.Plugin.WaitForExit(15000));
            Assert.Equal(0, run.Host.Plugin.ExitCode);
        }

        [Fact]
        public void WaitForDebugTxtHoldsTheStartUntilADebuggerAttaches()
        {
            using var run = new PluginRun();
            File.WriteAllText(Path.Combine(run.Folder, "WaitForDebug.txt"), string.Empty);
            var start = run.Host.StartAsync();
            PluginRun.Until(() => run.LogText.Contains("Waiting for debugger"));
            // The pause lets an unheld start finish, so a still-incomplete task shows the start is
            // held.
            Thread.Sleep(1000);
            Assert.False(start.IsCompleted);
            run.Host.Plugin.Kill();
        }
    }
}
