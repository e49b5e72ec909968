/*
 * Reports per-core CPU usage for every logical processor. Five Windows performance counters per
 * core are created once in the constructor and read by each call to Collect. Each core yields one
 * row with total, user, idle, interrupt and privileged percentages, along with a core count.
 * Because rate counters need two samples, reusing the same instance across collections is what
 * makes readings after the first meaningful.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zenrerix.Metric.Agent
{
    public class CPUCore : IMetric
    {
        private readonly Logger _logger = new Logger("Metric Agent/CPU Core Metric");
        private readonly int _cpuCores;
        private readonly PerformanceCounter[] _idlePercentPerformanceCounters;
        private readonly PerformanceCounter[] _interruptPercentPerformanceCounters;
        private readonly PerformanceCounter[] _privilegedPercentPerformanceCounters;
        private readonly PerformanceCounter[] _processorPercentPerformanceCounters;
        private readonly PerformanceCounter[] _userPercentPerformanceCounters;

        /// <summary>
        /// Counters are created for processor instances "0" up to ProcessorCount minus one, and are
        /// kept for the life of this object.
        /// </summary>
        public CPUCore()
        {
            _cpuCores = Environment.ProcessorCount;
            _processorPercentPerformanceCounters = new PerformanceCounter[_cpuCores];
            _userPercentPerformanceCounters = new PerformanceCounter[_cpuCores];
            _privilegedPercentPerformanceCounters = new PerformanceCounter[_cpuCores];
            _idlePercentPerformanceCounters = new PerformanceCounter[_cpuCores];
            _interruptPercentPerformanceCounters = new PerformanceCounter[_cpuCores];
            for (var i = 0; i < _cpuCores; i++)
            {
               _processorPercentPerformanceCounters[i] = new PerformanceCounter("Processor", "% Processor Time", i.ToString());
               _userPercentPerformanceCounters[i] = new PerformanceCounter("Processor", "% User Time", i.ToString());
               _privilegedPercentPerformanceCounters[i] = new PerformanceCounter("Processor", "% Privileged Time", i.ToString());
               _idlePercentPerformanceCounters[i] = new PerformanceCounter("Processor", "% Idle Time", i.ToString());
               _interruptPercentPerformanceCounters[i] = new PerformanceCounter("Processor", "% Interrupt Time", i.ToString());
            }
        }
        
        /// <summary>
        /// The timestamp is added only when core rows were produced. A failed read leaves the
        /// result empty.
        /// </summary>
        public Dictionary<string, object> Collect(long? timeStamp = null)
        {
            var result = new Dictionary<string, object>();
            SetCPUCoreMetrics(result);
            
            if (result.Count > 0)
            {
                result.Add("event.timestamp", timeStamp ?? Util.GetTimeStamp());
            }
            
            _logger.Debug($"CPU Core Metrics : {Util.ToJSON(result)}");
            
            return result;
        }

        /// <summary>
        /// The whole loop sits inside one try block, so a single failing counter drops every core
        /// row and nothing is added for any core.
        /// </summary>
        private void SetCPUCoreMetrics(IDictionary<string, object> result)
        {
            try
            {
                var cpuCoreMetrics = new List<Dictionary<string, object>>();
                for (var i = 0; i < _cpuCores; i++)
                {
                    // Each NextValue call is formatted as fixed-point text before going to
                    // Util.ToFloat. The first call on a freshly created counter returns 0.
                    var cpuCore = new Dictionary<string, object>
                    {
                        {"system.cpu.core", i},
                        {"system.cpu.core.percent", Util.ToFloat(_processorPercentPerformanceCounters[i].NextValue().ToString("F"))},
                        {"system.cpu.core.user.percent", Util.ToFloat(_userPercentPerformanceCounters[i].NextValue().ToString("F"))},
                        {"system.cpu.core.idle.percent", Util.ToFloat(_idlePercentPerformanceCounters[i].NextValue().ToString("F"))},
                        {"system.cpu.core.interrupt.percent", Util.ToFloat(_interruptPercentPerformanceCounters[i].NextValue().ToString("F"))},
                        {"system.cpu.core.kernel.percent", Util.ToFloat(_privilegedPercentPerformanceCounters[i].NextValue().ToString("F"))}
                    };
                    cpuCoreMetrics.Add(cpuCore);
                }

                // This branch is reached only if ProcessorCount were zero, since every core
                // otherwise adds one row.
                if (cpuCoreMetrics.Count <= 0)
                {
                    return;
                }

                result.Add("system.cpu.core", cpuCoreMetrics);
                result.Add("system.cpu.cores", cpuCoreMetrics.Count);
                _logger.Debug($"Collected CPU Core Details : {Util.ToJSON(cpuCoreMetrics)}");
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
    }
}
