/*
 * Builds one snapshot of the running processes on the local Windows machine by querying WMI over a
 * CIM session. Collect calls GetProcessMetrics, which opens one session and gets total physical
 * memory, preferring the cached Util value and otherwise querying the OS. GetActiveProcesses first
 * builds a PID-to-CPU map with GetCpuMap, then walks Win32_Process, filters out unusable rows,
 * calls GetOwner once per process and adds CPU and memory percentages. Failures are logged rather
 * than thrown, so a failed run returns an empty dictionary.
 */
using System;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;

namespace Zenrerix.Metric.Agent
{
    public class ActiveProcess : IMetric
    {
        private static readonly Logger Logger = new Logger("Metric Agent/Active Process Metric");

        /// <summary>
        /// The timestamp key is added only when process data was found, so an empty poll returns an
        /// empty dictionary. Any exception is logged and whatever was built so far is returned.
        /// </summary>
        public Dictionary<string, object> Collect(long? timeStamp = null)
        {
            var result = new Dictionary<string,object>();
            try
            {
                Util.SetMetricAgentConfigs();
                result = GetProcessMetrics();
                
                if (result.Count > 0)
                {
                    result.Add("event.timestamp", timeStamp ?? Util.GetTimeStamp());
                }

                Logger.Debug($"Active Process Metric : {Util.ToJSON(result)}");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return result;
        }

        /// <summary>
        /// Returns both the process list and a "state.metrics" entry naming that list's key, or an
        /// empty dictionary when no process passes the filters or the query fails.
        /// </summary>
        private static Dictionary<string, object> GetProcessMetrics()
        {
            Dictionary<string, object> result = new();
            try
            {
                using var session = CimSession.Create(null);
                Logger.Debug("Starting active process collector using standalone CIM logic");
                // A cached total of zero or less falls back to a fresh WMI query, and if that also
                // fails the total stays 0, so every memory percentage becomes 0.
                var totalMemoryBytes = Util.InstalledPhysicalMemoryBytes > 0
                    ? Util.InstalledPhysicalMemoryBytes
                    : GetInstalledMemoryBytes();

                var processes = GetActiveProcesses(session, totalMemoryBytes);
                if (processes.Count > 0)
                {
                    result.Add("system.active.process", processes);
                    result.Add("state.metrics", new List<string> { "system.active.process" });
                }

                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error occurred while polling active process metrics...");
            }

            return result;
        }

        /// <summary>
        /// Every query result is disposed in a finally block, so rows skipped by continue are
        /// released too.
        /// </summary>
        private static List<Dictionary<string, object>> GetActiveProcesses(CimSession session, long totalMemoryBytes)
        {
            var processes = new List<Dictionary<string, object>>();
            // The CPU map is built in full before the process walk, so each process can look up
            // its CPU share by PID, and a PID missing from the map reports 0.
            var cpuMap = GetCpuMap(session);

            foreach (var instance in session.QueryInstances(
                         @"root\cimv2",
                         "WQL",
                         "select ProcessId, Name, ExecutablePath, WorkingSetSize from Win32_Process"))
            {
                try
                {
                    var pidObject = instance.CimInstanceProperties["ProcessId"].Value;
                    // Rows with no PID, a PID of zero or less, or a blank name are left out
                    // entirely.
                    if (pidObject == null)
                    {
                        continue;
                    }

                    var pid = Convert.ToInt32(pidObject);
                    if (pid <= 0)
                    {
                        continue;
                    }

                    var name = instance.CimInstanceProperties["Name"].Value?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    var executablePath = instance.CimInstanceProperties["ExecutablePath"].Value?.ToString() ?? string.Empty;
                    var workingSetSize = instance.CimInstanceProperties["WorkingSetSize"].Value == null
                        ? 0L
                        : Convert.ToInt64(instance.CimInstanceProperties["WorkingSetSize"].Value);

                    // The percentage is the working set over total memory, rounded to two
                    // decimals. For example, 2,000,000,000 of 16,000,000,000 bytes gives 12.5.
                    var memoryPercent = 0d;
                    if (totalMemoryBytes > 0 && workingSetSize > 0)
                    {
                        memoryPercent = Math.Round(workingSetSize / (double)totalMemoryBytes * 100d, 2);
                    }

                    // The "system.active.process" value joins PID and name, so 1234 and "app.exe"
                    // become "1234|app.exe".
                    processes.Add(new Dictionary<string, object>
                    {
                        { "system.active.process", $"{pid}|{name}" },
                        { "system.active.process.id", pid },
                        { "system.active.process.name", name },
                        { "system.active.process.execution.path", executablePath },
                        { "system.active.process.user", GetProcessOwner(session, instance) },
                        { "system.active.process.cpu.percent", cpuMap.TryGetValue(pid, out var cpuPercent) ? cpuPercent : 0d },
                        { "system.active.process.memory.used.percent", memoryPercent }
                    });
                }
                finally
                {
                    instance.Dispose();
                }
            }

            return processes;
        }

        /// <summary>
        /// Performance rows named _Total or Idle, and rows with no PID or a PID of zero or less,
        /// are skipped. If a PID appears twice, the last row wins.
        /// </summary>
        private static Dictionary<int, double> GetCpuMap(CimSession session)
        {
            var cpuMap = new Dictionary<int, double>();

            foreach (var instance in session.QueryInstances(
                         @"root\cimv2",
                         "WQL",
                         "select IDProcess, Name, PercentProcessorTime from Win32_PerfFormattedData_PerfProc_Process"))
            {
                try
                {
                    var pidObject = instance.CimInstanceProperties["IDProcess"].Value;
                    var name = instance.CimInstanceProperties["Name"].Value?.ToString();
                    if (pidObject == null ||
                        string.Equals(name, "_Total", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "Idle", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var pid = Convert.ToInt32(pidObject);
                    if (pid <= 0)
                    {
                        continue;
                    }

                    var rawCpu = instance.CimInstanceProperties["PercentProcessorTime"].Value == null
                        ? 0d
                        : Convert.ToDouble(instance.CimInstanceProperties["PercentProcessorTime"].Value);

                    // The raw value is divided by the logical processor count, floored at 1, and
                    // rounded to two decimals. For example, 350 on 8 processors gives 43.75.
                    cpuMap[pid] = Math.Round(rawCpu / Math.Max(Environment.ProcessorCount, 1), 2);
                }
                finally
                {
                    instance.Dispose();
                }
            }

            return cpuMap;
        }

        private static string GetProcessOwner(CimSession session, CimInstance instance)
        {
            try
            {
                var methodResult = session.InvokeMethod(@"root\cimv2", instance, "GetOwner", new CimMethodParametersCollection());
                var domain = string.Empty;
                var user = string.Empty;

                foreach (var parameter in methodResult.OutParameters)
                {
                    if (string.Equals(parameter.Name, "Domain", StringComparison.OrdinalIgnoreCase))
                    {
                        domain = parameter.Value?.ToString() ?? string.Empty;
                    }
                    else if (string.Equals(parameter.Name, "User", StringComparison.OrdinalIgnoreCase))
                    {
                        user = parameter.Value?.ToString() ?? string.Empty;
                    }
                }

                if (!string.IsNullOrWhiteSpace(domain) && !string.IsNullOrWhiteSpace(user))
                {
                    return $"{domain}\\{user}";
                }

                if (!string.IsNullOrWhiteSpace(user))
                {
                    return user;
                }
            }
            catch (Exception e)
            {
                var pid = instance.CimInstanceProperties["ProcessId"].Value?.ToString() ?? "unknown";
                Logger.Debug($"Failed to fetch owner for PID {pid}: {e.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Win32_OperatingSystem reports TotalVisibleMemorySize in kilobytes, so it is multiplied
        /// by 1024. For example, 16,777,216 KB becomes 17,179,869,184 bytes. The first row with a
        /// value is returned, and 0 means no value was found or the query failed.
        /// </summary>
        internal static long GetInstalledMemoryBytes()
        {
            try
            {
                using var session = CimSession.Create(null);
                foreach (var instance in session.QueryInstances(
                             @"root\cimv2",
                             "WQL",
                             "select totalvisiblememorysize from win32_operatingsystem"))
                {
                    try
                    {
                        if (instance.CimInstanceProperties["totalvisiblememorysize"].Value != null)
                        {
                            return Convert.ToInt64(instance.CimInstanceProperties["totalvisiblememorysize"].Value) * 1024L;
                        }
                    }
                    finally
                    {
                        instance.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug($"Failed to get installed memory bytes for active process collector: {e.Message}");
            }

            return 0L;
        }
    }
}
