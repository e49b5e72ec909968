// Stand-in for System.Diagnostics.PerformanceCounter (package System.Diagnostics.PerformanceCounter), built
// where there are no Windows performance counters. Category "Processor" (instance "_Total" or a logical
// processor's number) is read from the cpu lines of /proc/stat, category "Memory" from /proc/meminfo.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    public class PerformanceCounter
    {
        // Which of the first eight fields of a /proc/stat cpu line (user, nice, system, idle, iowait,
        // irq, softirq, steal) each Processor counter counts as time in its state.
        private static readonly Dictionary<string, int[]> ProcessorStates = new()
        {
            { "% Processor Time", new[] { 0, 1, 2, 5, 6, 7 } },
            { "% User Time", new[] { 0, 1 } },
            { "% Privileged Time", new[] { 2, 5, 6 } },
            { "% Idle Time", new[] { 3, 4 } },
            { "% Interrupt Time", new[] { 5 } }
        };

        private readonly string _counterName;
        private readonly string _cpuLineName;
        private (long State, long Total)? _previousTicks;

        public PerformanceCounter(string categoryName, string counterName) : this(categoryName, counterName, string.Empty)
        {
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            _counterName = counterName;
            if (categoryName == "Processor" && ProcessorStates.ContainsKey(counterName) &&
                (instanceName == "_Total" || (instanceName.Length > 0 && instanceName.All(char.IsAsciiDigit))))
            {
                _cpuLineName = instanceName == "_Total" ? "cpu" : "cpu" + instanceName;
            }
            else if (!(categoryName == "Memory" && counterName == "Available Bytes" && instanceName.Length == 0))
            {
                throw new InvalidOperationException($"Counter '{counterName}' of instance '{instanceName}' does not exist in category '{categoryName}'.");
            }
        }

        /// <summary>
        /// Processor counters give the share of time spent in their state since this counter's previous
        /// call, so the first call reads 0.
        /// </summary>
        public float NextValue()
        {
            if (_cpuLineName == null)
            {
                return ReadMemInfoKilobytes("MemAvailable") * 1024f;
            }

            var ticks = File.ReadLines("/proc/stat")
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(fields => fields[0] == _cpuLineName)?
                .Skip(1).Take(8).Select(long.Parse).ToArray()
                ?? throw new InvalidOperationException($"Instance of '{_cpuLineName}' does not exist in category 'Processor'.");
            var current = (State: ProcessorStates[_counterName].Sum(index => ticks[index]), Total: ticks.Sum());
            var previous = _previousTicks;
            _previousTicks = current;

            return previous == null || current.Total == previous.Value.Total
                ? 0f
                : 100f * (current.State - previous.Value.State) / (current.Total - previous.Value.Total);
        }

        internal static long ReadMemInfoKilobytes(string key)
        {
            var line = File.ReadLines("/proc/meminfo").First(entry => entry.StartsWith(key + ":"));
            return long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        }
    }
}
