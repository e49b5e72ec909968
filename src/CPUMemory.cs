/*
 * Samples machine-wide CPU usage and memory use from two long-lived Windows performance counters.
 * Memory used is derived by subtracting available bytes from the installed total cached in Util.
 * Collect reads memory first and then CPU, and each part fails independently with its error
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Zenrerix.Metric.Agent
{
    public class CPUMemory : IMetric
    {
        private readonly PerformanceCounter _cpuPercentPerformanceCounter;
        private readonly PerformanceCounter _memoryAvailableBytesPerformanceCounter;
        private static readonly Logger Logger = new Logger("Metric Agent/CPU & Memory Metric");

        /// <summary>
        /// The "_Total" processor instance covers all cores together. Its first NextValue returns
        /// 0, so the first collection reports 0 CPU.
        /// </summary>
        public CPUMemory()
        {
            _cpuPercentPerformanceCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            _memoryAvailableBytesPerformanceCounter = new PerformanceCounter("Memory", "Available Bytes");
        }

        public Dictionary<string, object> Collect(long? timeStamp = null)
        {
            var result = new Dictionary<string,object>();
            SetMemoryMetrics(result);
            SetCPUMetrics(result);
            
            if (result.Count > 0)
            {
                result.Add("event.timestamp", timeStamp ?? Util.GetTimeStamp());
            }
            
            Logger.Debug($"CPU & Memory Metric : {Util.ToJSON(result)}");
            
            return result;
        }

        private void SetCPUMetrics(IDictionary<string,object> result)
        {
            try
            {
                result.Add("system.cpu.percent", Util.ToFloat(_cpuPercentPerformanceCounter.NextValue().ToString("F")));
                Logger.Debug("Collected CPU Metric...");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Used bytes are the installed total minus available bytes. For example, a total of
        /// 16,000,000,000 with 4,000,000,000 free gives 12,000,000,000 used, which is 25.00 percent
        /// free and 75.00 percent used.
        /// </summary>
        private void SetMemoryMetrics(IDictionary<string,object> result)
        {
            try
            {
                var memoryFree = Util.ToFloat(_memoryAvailableBytesPerformanceCounter.NextValue().ToString("F"));
                var memoryUsed = Util.InstalledPhysicalMemoryBytes - memoryFree;

                // A used value of zero or less adds no memory keys. Instead it logs the readings
                // and calls Util.SetSystemInfo before the next poll.
                if (memoryUsed > 0)
                {
                    result.Add("system.memory.free.bytes", memoryFree);
                    result.Add("system.memory.used.bytes",memoryUsed);
                    result.Add("system.memory.free.percent", Util.ToFloat((memoryFree / Util.InstalledPhysicalMemoryBytes * 100).ToString("F")));
                    result.Add("system.memory.used.percent", Util.ToFloat((memoryUsed/ Util.InstalledPhysicalMemoryBytes * 100).ToString("F")));
                }
                else
                {
                    Logger.Info($"Negative value found due to memory reload. current available memory : {memoryFree}, total memory: {Util.InstalledPhysicalMemoryBytes}");
                    Util.SetSystemInfo();
                }
                
                Logger.Debug("Collected Memory Metric...");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
