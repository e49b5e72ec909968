// Stand-in for System.ServiceProcess.ServiceController (package System.ServiceProcess.ServiceController),
// built where there is no Windows Service Control Manager. The services are read from the tab-separated
// file named by the environment variable SERVICES_FILE, one a line: name, display name, start type,
// status, logon account (may be empty). Without the variable there are no services.
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private readonly string[] _fields;

        private ServiceController(string[] fields)
        {
            _fields = fields;
        }

        public string ServiceName => _fields[0];

        public string DisplayName => _fields[1];

        // Start type and status are parsed when read, so a bad value fails only that service.
        public ServiceStartMode StartType => Enum.Parse<ServiceStartMode>(_fields[2]);

        public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(_fields[3]);

        // The logon account, which Windows gives through CIM's Win32_Service only.
        internal string StartName => _fields.Length > 4 ? _fields[4] : string.Empty;

        // Windows keeps a Service Control Manager handle here until disposal; the stand-in holds none.
        public void Dispose()
        {
        }

        public static ServiceController[] GetServices()
        {
            var path = Environment.GetEnvironmentVariable("SERVICES_FILE");
            if (string.IsNullOrEmpty(path))
            {
                return Array.Empty<ServiceController>();
            }

            return File.ReadLines(path)
                .Where(line => line.Trim().Length > 0)
                .Select(line => new ServiceController(line.Split('\t')))
                .ToArray();
        }
    }
}
