using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;                    // EventLevel lives here
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Diagnostics.NETCore.Client;          // DiagnosticsClient, EventPipeSession
using Microsoft.Diagnostics.Tracing;                 // EventPipeEventSource

namespace StreamDeckLogger
{
    /// <summary>
    /// Samples CPU by counting the .NET sample profiler's events per thread.
    /// Keeps running totals and prints a delta report every N seconds.
    /// </summary>
    public static class ThreadCpuSampler
    {
        /// <summary>
        /// Sample counts per thread ID since that thread was last reported.
        /// </summary>
        private static readonly ConcurrentDictionary<int, long> _counts = new ConcurrentDictionary<int, long>();
        private static readonly ConcurrentDictionary<int, string> _friendlyNames = new ConcurrentDictionary<int, string>();

        private static CancellationTokenSource _cts;
        private static Task _pump;
        private static Task _reporter;

        /// <summary>
        /// Running means the pump task exists. Stop resets it to null.
        /// </summary>
        public static bool IsRunning => _pump != null;

        /// <summary>
        /// Optional: set a friendly name for the current thread. The samples carry the system
        /// thread id, which the runtime keeps in Thread's internal CurrentOSThreadId.
        /// </summary>
        public static void NameCurrentThread(string name)
        {
            try { _friendlyNames[(int)(ulong)typeof(Thread).GetProperty("CurrentOSThreadId", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)] = name; } catch { }
        }

        /// <summary>
        /// Starts EventPipe sampling for *this* process and prints a report every <paramref name="reportInterval"/>.
        /// </summary>
        /// <param name="reportInterval">How often to print (e.g., 10s).</param>
        /// <param name="topN">How many rows to show.</param>
        /// <param name="log">Optional logger callback; defaults to Console.WriteLine.</param>
        public static void Start(TimeSpan reportInterval, int topN = 5, Action<string> log = null)
        {
            // A second Start is ignored, including its new interval, row count and callback.
            if (_pump != null) return; // already running

            _cts = new CancellationTokenSource();

            // --- Pump task: reads Sample Profiler events from EventPipe ---
            _pump = Task.Run(() =>
            {
                EventPipeSession session = null;
                try
                {
                    // Opens a diagnostics connection to this same process.
                    var client = new DiagnosticsClient(Process.GetCurrentProcess().Id);

                    // Use keywords value instead of enum names for broad version support
                    var providers = new List<EventPipeProvider>
                    {
                    new EventPipeProvider(
                        name: "Microsoft-DotNETCore-SampleProfiler",
                        eventLevel: EventLevel.Informational,
                        keywords: 0xF00000000000L
                    )
                };

                    // No rundown is requested. Samples are buffered in a 256 MB circular buffer.
                    session = client.StartEventPipeSession(providers, requestRundown: false, circularBufferMB: 256);
                    // Stop's cancellation ends the session, and with it the Process call below.
                    _cts.Token.Register(() => { try { session.Stop(); } catch { } });

                    using (var source = new EventPipeEventSource(session.EventStream))
                    {
                        source.Dynamic.All += e =>
                        {
                            // Once cancellation is requested, further events are ignored rather
                            // than counted.
                            if (_cts.IsCancellationRequested) return;
                            if (e.ProviderName == "Microsoft-DotNETCore-SampleProfiler")
                            {
                                // Each profiler event is one sample for its thread.
                                _counts.AddOrUpdate(e.ThreadID, 1L, (_, v) => v + 1L);
                            }
                        };

                        // Blocks until the session ends
                        source.Process();
                    }
                }
                catch (Exception ex)
                {
                    (log ?? Console.WriteLine)($"[ThreadCpuSampler] {ex.Message}");
                }
                finally
                {
                    // Errors while stopping the session are swallowed so the task always
                    // completes.
                    try { session?.Stop(); session?.Dispose(); } catch { }
                }
            }, _cts.Token);

            // --- Reporter task: prints deltas (since last print) every reportInterval ---
            _reporter = Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        // Cancellation makes Delay throw. The exception is caught below and the
                        // loop condition then ends the loop.
                        await Task.Delay(reportInterval, _cts.Token).ConfigureAwait(false);

                        var snapshot = _counts.ToArray();

                        // With no samples yet, nothing is printed for this interval.
                        if (snapshot.Length == 0)
                        {
                            continue;
                        }

                        // Top N since the last report
                        var top = snapshot.OrderByDescending(kv => kv.Value).Take(topN).ToList();

                        // Zero out ONLY the ones we printed (avoid races with the pump adding new samples)
                        foreach (var kv in top)
                            _counts.TryUpdate(kv.Key, 0L, kv.Value);

                        // The total covers every thread, including unprinted ones, so the shown
                        // percentages can sum below 100. For counts 30, 10 and 10 with topN 2, the
                        // rows show 60.0% and 20.0%.
                        double total = snapshot.Sum(kv => kv.Value);

                        var lines = top.Select(kv =>
                        {
                            var tid = kv.Key;
                            // Guards against division by zero.
                            var pct = total > 0 ? kv.Value / total * 100.0 : 0.0;
                            _friendlyNames.TryGetValue(tid, out var name);
                            return $"{tid,6}  {pct,6:0.0}%  samples={kv.Value,6}  {name ?? ""}";
                        });

                        (log ?? Console.WriteLine)(
                            "Top threads by CPU (sample share) since last interval:\n" +
                            "  TID       %    Samples  Name\n" +
                            string.Join("\n", lines));


                    }
                    catch (OperationCanceledException) { /* stopping */ }
                    catch (Exception ex)
                    {
                        (log ?? Console.WriteLine)($"[ThreadCpuSampler] Reporter error: {ex.Message}");
                    }
                }
            }, _cts.Token);
        }

        /// <summary>Stops the sampler and disposes resources.</summary>
        public static void Stop()
        {
            try
            {
                _cts?.Cancel();
                // Waits at most 2 seconds. A timeout or fault is ignored and the fields are reset
                // anyway.
                Task.WaitAll(new[] { _pump, _reporter }.Where(t => t != null).ToArray(), millisecondsTimeout: 2000);
            }
            catch { }
            finally
            {
                _pump = null; _reporter = null;
                _cts?.Dispose(); _cts = null;
                // Counts are cleared for the next Start. Friendly names are kept.
                _counts.Clear();
            }
        }
    }
}
