using System;
using System.Text.Json;

namespace Zenrerix.Metric.Agent
{
    public static class Util
    {
        public static long InstalledPhysicalMemoryBytes { get; set; }

        public static void SetSystemInfo()
        {
            InstalledPhysicalMemoryBytes = ActiveProcess.GetInstalledMemoryBytes();
        }

        /// <summary>
        /// Loads what a collector needs before it runs: the system info, when it is not loaded yet.
        /// </summary>
        public static void SetMetricAgentConfigs()
        {
            if (InstalledPhysicalMemoryBytes <= 0)
            {
                SetSystemInfo();
            }
        }

        public static long GetTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static string ToJSON(object value)
        {
            return JsonSerializer.Serialize(value);
        }

        /// <summary>
        /// Parses what float.ToString("F") wrote, in the same (current) culture.
        /// </summary>
        public static float ToFloat(string value)
        {
            return float.Parse(value);
        }
    }
}
