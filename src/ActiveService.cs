/*
 * Lists every Windows service on the local machine with its name, display name, start type and
 * state, plus its logon account when WMI reports one. Collect calls SetServiceMetrics, which first
 * builds a name-to-account map from Win32_Service and then enumerates ServiceController objects,
 * joining the two by service name. Errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Management.Infrastructure;

namespace Zenrerix.Metric.Agent
{
    public class ActiveService : IMetric
    {
        private static readonly Logger Logger = new Logger("Metric Agent/Active Service Metric");

        /// <summary>
        /// The timestamp is added only when services were collected, and any exception is logged so
        /// an empty dictionary can come back.
        /// </summary>
        public Dictionary<string, object> Collect(long? timeStamp = null)
        {
            var result = new Dictionary<string,object>();
            try
            {
                Util.SetMetricAgentConfigs();                
                SetServiceMetrics(result);
                
                if (result.Count > 0)
                {
                    result.Add("event.timestamp", timeStamp ?? Util.GetTimeStamp());
                }
                
                Logger.Debug($"Active Service Metric : {Util.ToJSON(result)}");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return result;
        }

        /// <summary>
        /// The logon map is fetched before enumeration and is case-insensitive, so differences in
        /// name casing between the two sources still match. A service that throws while being read
        /// is logged and skipped without stopping the rest, and each controller is disposed either
        /// way.
        /// </summary>
        private static void SetServiceMetrics(IDictionary<string, object> result)
        {
            var activeServices = new List<Dictionary<string,object>>();
            var serviceLogonUsers = GetServiceLogonUsers();
            try
            {
                foreach (var service in ServiceController.GetServices())
                {
                    try
                    {
                        var serviceMetric = new Dictionary<string, object>
                        {
                            { "system.active.service", service.ServiceName },
                            { "system.active.service.display.name", service.DisplayName },
                            { "system.active.service.start.type", service.StartType.ToString() },
                            { "system.active.service.state" , FormatServiceState(service.Status) }
                        };

                        // The logon user key is added only when the map holds a non-blank account
                        // for this service, so some rows lack it.
                        if (serviceLogonUsers.TryGetValue(service.ServiceName, out var logonUser) &&
                            !string.IsNullOrWhiteSpace(logonUser))
                        {
                            serviceMetric["system.active.service.logon.user"] = logonUser;
                        }

                        activeServices.Add(serviceMetric);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, $"error occurred while collecting service {service.ServiceName}");
                    }
                    finally
                    {
                        service.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            
            // Nothing is added to the result when no service was read, so Collect then leaves out
            // the timestamp as well.
            if (activeServices.Count <= 0)
            {
                return;
            }

            result.Add("system.active.service", activeServices);
            result.Add("state.metrics", new List<string> { "system.active.service" });
            Logger.Debug($"Collected Active Service Info : {Util.ToJSON(result["system.active.service"])}");
        }

        /// <summary>
        /// The four pending states become words separated by a space, such as "Start Pending".
        /// Every other status keeps its enum name, such as "Running".
        /// </summary>
        private static string FormatServiceState(ServiceControllerStatus status)
        {
            return status switch
            {
                ServiceControllerStatus.StartPending => "Start Pending",
                ServiceControllerStatus.StopPending => "Stop Pending",
                ServiceControllerStatus.PausePending => "Pause Pending",
                ServiceControllerStatus.ContinuePending => "Continue Pending",
                _ => status.ToString()
            };
        }

        /// <summary>
        /// Only services with both a non-blank Name and a non-blank StartName are stored, and a
        /// later duplicate overwrites an earlier one. If the query fails, whatever was gathered
        /// before the failure is returned.
        /// </summary>
        private static Dictionary<string, string> GetServiceLogonUsers()
        {
            var serviceLogonUsers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using var session = CimSession.Create(null);
                foreach (var instance in session.QueryInstances(
                             @"root\cimv2",
                             "WQL",
                             "select Name, StartName from Win32_Service"))
                {
                    try
                    {
                        var name = instance.CimInstanceProperties["Name"].Value?.ToString();
                        var startName = instance.CimInstanceProperties["StartName"].Value?.ToString();

                        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(startName))
                        {
                            serviceLogonUsers[name] = startName;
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
                Logger.Debug($"Failed to fetch service logon users: {e.Message}");
            }

            return serviceLogonUsers;
        }
    }
}
