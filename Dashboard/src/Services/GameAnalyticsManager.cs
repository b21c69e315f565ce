/*
 * Samples every game client process on a timer, works out each one's CPU share, memory and uptime,
 * and passes one JSON summary to the callback given at construction. Start creates a
 * System.Threading.Timer whose callback runs on a thread-pool thread, first after one second and
 * then every intervalMs. A CPU percentage needs two samples, so the last sample per PID is kept in
 * _prevCpuMetrics across ticks, and PIDs that no longer appear are pruned from it. Stop pauses the
 * timer without releasing it, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace Dashboard.Services
{
    public class GameAnalyticsManager : IDisposable
    {
        private Timer? _timer;
        private readonly Action<string> _onAnalyticsUpdate;

        /// <summary>
        /// Holds the previous sample time and total processor time for each PID; a PID seen for the
        /// first time reports 0% because there is nothing yet to compare against.
        /// </summary>
        private readonly Dictionary<int, (DateTime LastTime, TimeSpan LastCpu)> _prevCpuMetrics = new();
        private readonly Regex _charNameRegex = new Regex(@"\[(?<char>[^\]]+)\]", RegexOptions.Compiled);

        public GameAnalyticsManager(Action<string> onAnalyticsUpdate)
        {
            _onAnalyticsUpdate = onAnalyticsUpdate;
        }

        public void Start(int intervalMs = 5000)
        {
            // The first tick comes after 1000 ms, and later ticks come every intervalMs.
            _timer = new Timer(CollectAnalyticsCallback, null, 1000, intervalMs);
        }

        public void Stop()
        {
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void CollectAnalyticsCallback(object? state)
        {
            // Any failure outside the per-process loop ends the tick quietly, and no callback is
            // made for it.
            try
            {
                var analytics = new List<GameAnalyticsData>();
                var processInfos = GameProcessHelper.GetGameProcessInfos(false);
                var now = DateTime.UtcNow;

                var activePids = new HashSet<int>();
                double totalCpu = 0;
                long totalRamMb = 0;

                foreach (var info in processInfos)
                {
                    // A failure while reading one process skips only that process; the rest of the
                    // tick still runs.
                    try
                    {
                        var p = info.Process;
                        // Exited or missing processes are not added to activePids, so their stored
                        // CPU sample is dropped further down.
                        if (p == null || p.HasExited) continue;

                        int pid = info.Pid;
                        activePids.Add(pid);

                        string title = info.WindowTitle;
                        string charName = GameProcessHelper.ExtractCharacterName(title, pid);

                        TimeSpan currentCpu = p.TotalProcessorTime;
                        double cpuPercent = 0.0;

                        if (_prevCpuMetrics.TryGetValue(pid, out var prev))
                        {
                            double deltaTimeMs = (now - prev.LastTime).TotalMilliseconds;
                            double deltaCpuMs = (currentCpu - prev.LastCpu).TotalMilliseconds;

                            if (deltaTimeMs > 0)
                            {
                                // CPU time is spread over all cores: with 8 processors, 400 ms of
                                // CPU time over a 5000 ms interval gives 400 / (5000 * 8) * 100 =
                                // 1.0%.
                                cpuPercent = (deltaCpuMs / (deltaTimeMs * Environment.ProcessorCount)) * 100.0;
                                cpuPercent = Math.Round(cpuPercent, 1);
                                // Clamped to 0–100 so a clock jump or a counter oddity cannot
                                // produce an impossible value.
                                if (cpuPercent < 0) cpuPercent = 0;
                                if (cpuPercent > 100) cpuPercent = 100;
                            }
                        }
                        // Stored on every pass, including the first, so the next tick has a
                        // baseline to difference against.
                        _prevCpuMetrics[pid] = (now, currentCpu);

                        // Converts bytes to MiB with integer division, so any fraction of a MiB is
                        // dropped.
                        long ramMb = p.WorkingSet64 / 1048576;
                        var uptimeSpan = DateTime.Now - p.StartTime;
                        // Total hours are used instead of Hours, so a process running 27 h 5 m 9 s
                        // shows "27:05:09" and does not wrap back at 24.
                        string uptimeStr = $"{(int)uptimeSpan.TotalHours:D2}:{uptimeSpan.Minutes:D2}:{uptimeSpan.Seconds:D2}";

                        totalCpu += cpuPercent;
                        totalRamMb += ramMb;

                        analytics.Add(new GameAnalyticsData
                        {
                            Pid = pid,
                            Character = charName,
                            Cpu = cpuPercent,
                            RamMb = ramMb,
                            Uptime = uptimeStr,
                            IsResponding = p.Responding,
                            HWnd = info.HWnd.ToInt64(),
                            WindowTitle = title
                        });
                    }
                    catch (Exception)
                    {
                    }
                }

                // Stale keys are gathered first and removed afterwards, because a Dictionary
                // cannot be changed while its Keys are being enumerated.
                var toRemove = new List<int>();
                foreach (var pidKey in _prevCpuMetrics.Keys)
                {
                    if (!activePids.Contains(pidKey))
                    {
                        toRemove.Add(pidKey);
                    }
                }
                foreach (var pidKey in toRemove)
                {
                    _prevCpuMetrics.Remove(pidKey);
                }

                // A rough figure: 0 with no clients, 30 when the summed CPU of all clients is over
                // 90, and otherwise 60; the sum can exceed 100 with several clients.
                int estimatedFps = analytics.Count > 0 ? (totalCpu > 90 ? 30 : 60) : 0;

                var payload = new GameAnalyticsPayload
                {
                    Clients = analytics,
                    TotalCpu = Math.Round(totalCpu, 1),
                    TotalRamMb = totalRamMb,
                    EstimatedFps = estimatedFps,
                    Count = analytics.Count
                };

                string json = JsonConvert.SerializeObject(payload);
                // Runs on the timer's thread, so a UI consumer has to marshal the string to its
                // own thread.
                _onAnalyticsUpdate?.Invoke(json);
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
