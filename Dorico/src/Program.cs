/*
 * Starts the plugin process. It can first wait for a debugger, then hands control to
 * SDWrapper.Run, and once Run returns it releases shared services before shutting the logger down.
 * The shutdown call sits outside both try blocks, so it runs whether Run returns or throws.
 */
using BarRaider.SdTools;
using StreamDeckLogger;
using System.Diagnostics;

namespace Dorico
{
    class Program
    {
        /// <summary>
        /// Initializes the SDK Wrapper
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Wait for debugger if needed
            try
            {
                // A WaitForDebug.txt file in the plugin folder makes startup poll every 100 ms
                // until a debugger attaches. Any error in this check is swallowed, so startup goes
                // on.
                if (File.Exists(Path.Combine(StreamDeckLogger.Tools.PluginPath, "WaitForDebug.txt")))
                {
                    MyLogger.Log(TracingLevel.INFO, "Dorico:Main [Waiting for debugger...]");
                    while (!Debugger.IsAttached)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            catch { }
            
            try
            {
                SDWrapper.Run(args, null);
                // Cleanup runs only when Run returns without throwing.
                OnPluginDisconnect();
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, "Program:Main [Exception: " + ex.ToString() + "]");
            }
            Logger.Instance.ShutDown();
        }

        private static void OnPluginDisconnect()
        {
            try
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Program:OnPluginDisconnect [CleanUp starting]");
                // Settings and the controller are released first, then the log controller, and
                // MyLogger last.
                Dorico.Actions.GlobalSettings.Cleanup();

                DoricoController.Instance.Dispose();

                // Log controller
                LogController.Instance.Dispose();
                MyLogger.CleanUp();                

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Program:OnPluginDisconnect [CleanUp finished]");
            }
            catch(Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"Program:OnPluginDisconnect. Exception {ex}");
            }
        }
    }
}
