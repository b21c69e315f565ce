using System.Collections.Generic;

namespace Dashboard.Services
{
    /// <summary>
    /// One game client's sample, as GameAnalyticsManager reports it.
    /// </summary>
    public class GameAnalyticsData
    {
        public int Pid { get; set; }
        public string Character { get; set; }
        public double Cpu { get; set; }
        public long RamMb { get; set; }
        public string Uptime { get; set; }
        public bool IsResponding { get; set; }
        public long HWnd { get; set; }
        public string WindowTitle { get; set; }
    }

    /// <summary>
    /// One sample of all game clients with their totals.
    /// </summary>
    public class GameAnalyticsPayload
    {
        public List<GameAnalyticsData> Clients { get; set; }
        public double TotalCpu { get; set; }
        public long TotalRamMb { get; set; }
        public int EstimatedFps { get; set; }
        public int Count { get; set; }
    }
}
