// Stand-in for Microsoft.Management.Infrastructure (CIM/WMI, package Microsoft.Management.Infrastructure),
// built where there is no Windows CIM server. It answers WQL "select <properties> from <class>" on the
// local machine for Win32_Process, Win32_PerfFormattedData_PerfProc_Process and Win32_OperatingSystem
// from this machine's processes and /proc/meminfo, and for Win32_Service from the service stand-in.
// Win32_Process instances answer GetOwner.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

namespace Microsoft.Management.Infrastructure
{
    public class CimSession : IDisposable
    {
        private static readonly Regex SelectQuery = new(@"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Only the local machine is served.
        /// </summary>
        public static CimSession Create(string computerName)
        {
            // The computer name is ignored and the session always serves this machine, while the
            // real CimSession.Create connects to the named computer.
            return new CimSession();
        }

        /// <summary>
        /// The namespace and dialect are ignored and only a bare select-from with no where clause
        /// parses; the real session runs full WQL in the given namespace.
        /// </summary>
        public IEnumerable<CimInstance> QueryInstances(string namespaceName, string queryDialect, string queryExpression)
        {
            var query = SelectQuery.Match(queryExpression);
            if (!query.Success)
            {
                throw new InvalidOperationException($"Unsupported query: {queryExpression}");
            }

            // An unknown class throws InvalidOperationException here, where the real session
            // throws CimException.
            var rows = query.Groups[2].Value.ToLowerInvariant() switch
            {
                "win32_process" => ProcessRows(process => new()
                {
                    ["ProcessId"] = process.Id,
                    ["Name"] = process.ProcessName,
                    ["ExecutablePath"] = GetExecutablePath(process.Id),
                    ["WorkingSetSize"] = process.WorkingSet64
                }),
                "win32_perfformatteddata_perfproc_process" => GetProcessorTimeRows(),
                "win32_operatingsystem" => new List<Dictionary<string, object>>
                {
                    new() { ["TotalVisibleMemorySize"] = PerformanceCounter.ReadMemInfoKilobytes("MemTotal") }
                },
                "win32_service" => ServiceController.GetServices()
                    .Select(service => new Dictionary<string, object> { ["Name"] = service.ServiceName, ["StartName"] = service.StartName })
                    .ToList(),
                _ => throw new InvalidOperationException($"Invalid class: {query.Groups[2].Value}")
            };

            var selected = query.Groups[1].Value.Split(',').Select(name => name.Trim()).ToList();
            return rows.Select(row =>
            {
                var properties = new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);
                // A name not among the row's keys, including select *, throws
                // KeyNotFoundException, while the real query returns every property for *.
                return new CimInstance(selected.ToDictionary(name => name, name => properties[name]));
            }).ToList();
        }

        /// <summary>
        /// Only Win32_Process's GetOwner: the owner's name from the uid in /proc/PID/status and
        /// /etc/passwd, and the machine's name as its domain.
        /// </summary>
        public CimMethodResult InvokeMethod(string namespaceName, CimInstance instance, string methodName, CimMethodParametersCollection methodParameters)
        {
            // Only GetOwner is served and the parameters are ignored, unlike the real session,
            // which invokes any method of the instance's class.
            if (!string.Equals(methodName, "GetOwner", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Unsupported method: {methodName}");
            }

            var processId = instance.CimInstanceProperties["ProcessId"].Value;
            var uid = File.ReadLines($"/proc/{processId}/status").First(line => line.StartsWith("Uid:")).Split('\t')[1];
            var user = File.ReadLines("/etc/passwd").Select(line => line.Split(':')).FirstOrDefault(fields => fields[2] == uid)?[0];
            return new CimMethodResult(new Dictionary<string, object> { ["Domain"] = Environment.MachineName, ["User"] = user });
        }

        /// <summary>
        /// Empty, while the real Dispose closes the session.
        /// </summary>
        public void Dispose()
        {
        }

        private static List<Dictionary<string, object>> ProcessRows(Func<Process, Dictionary<string, object>> read)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        rows.Add(read(process));
                    }
                    catch (Exception e) when (e is InvalidOperationException or Win32Exception)
                    {
                        // The process exited while it was read.
                    }
                }
            }

            return rows;
        }

        private static string GetExecutablePath(int processId)
        {
            try
            {
                return new FileInfo($"/proc/{processId}/exe").LinkTarget ?? string.Empty;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Processor time of each process over about half a second, in percent of one processor and
        /// summed over processors, as the Windows counter gives it.
        /// </summary>
        private static List<Dictionary<string, object>> GetProcessorTimeRows()
        {
            var before = ProcessRows(process => new() { ["IDProcess"] = process.Id, ["Time"] = process.TotalProcessorTime })
                .ToDictionary(row => (int)row["IDProcess"], row => (TimeSpan)row["Time"]);
            var interval = Stopwatch.StartNew();
            Thread.Sleep(500);

            return ProcessRows(process => new()
            {
                ["IDProcess"] = process.Id,
                ["Name"] = process.ProcessName,
                ["PercentProcessorTime"] = (ulong)Math.Round(100 * ((process.TotalProcessorTime - before.GetValueOrDefault(process.Id)) / interval.Elapsed))
            });
        }
    }

    public class CimInstance : IDisposable
    {
        internal CimInstance(Dictionary<string, object> properties)
        {
            CimInstanceProperties = new CimKeyedCollection<CimProperty>(properties, (name, value) => new CimProperty(value));
        }

        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; }

        public void Dispose()
        {
        }
    }

    public class CimProperty
    {
        internal CimProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class CimMethodParameter
    {
        internal CimMethodParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class CimMethodParametersCollection
    {
    }

    public class CimMethodResult
    {
        internal CimMethodResult(Dictionary<string, object> outParameters)
        {
            OutParameters = new CimReadOnlyKeyedCollection<CimMethodParameter>(outParameters, (name, value) => new CimMethodParameter(name, value));
        }

        public CimReadOnlyKeyedCollection<CimMethodParameter> OutParameters { get; }
    }

    /// <summary>
    /// Items by name, whatever its case.
    /// </summary>
    public class CimReadOnlyKeyedCollection<T> : IEnumerable<T>
    {
        private readonly Dictionary<string, T> _items = new(StringComparer.OrdinalIgnoreCase);

        internal CimReadOnlyKeyedCollection(Dictionary<string, object> values, Func<string, object, T> create)
        {
            foreach (var (name, value) in values)
            {
                _items[name] = create(name, value);
            }
        }

        public T this[string itemName] => _items[itemName];

        public IEnumerator<T> GetEnumerator()
        {
            return _items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CimKeyedCollection<T> : CimReadOnlyKeyedCollection<T>
    {
        internal CimKeyedCollection(Dictionary<string, object> values, Func<string, object, T> create) : base(values, create)
        {
        }
    }
}
