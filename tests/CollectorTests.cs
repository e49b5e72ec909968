/*
 * Runs each collector against this machine and checks the dictionary it returns: its keys, the
 * ranges of its values and the sums that tie values together. The CPU tests call Collect once,
 * pause, and assert on the second result. The service tests go through CollectServices, which
 * points SERVICES_FILE at a temporary file of the given lines and removes both afterwards. The
 * process test starts a real child process so that there is a known PID to look for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Zenrerix.Metric.Agent.Tests
{
    /// <summary>
    /// One class, so that the tests that change Util's memory size or SERVICES_FILE never run beside
    /// the others.
    /// </summary>
    public class CollectorTests
    {
        [Fact]
        public void CPUMemoryReportsCpuAndMemoryWithTheGivenTimestamp()
        {
            // The byte sum below is checked against the installed size, and another test sets that
            // size to 0, so it is loaded here first.
            Util.SetMetricAgentConfigs();
            var metric = new CPUMemory();
            metric.Collect();
            // The pause gives the second sample a non-zero interval since the first.
            Thread.Sleep(200);

            // The 42 given as timeStamp must come back unchanged, as a long, under
            // event.timestamp.
            var result = metric.Collect(42);

            Assert.InRange((float)result["system.cpu.percent"], 0f, 100f);
            var bytes = (float)result["system.memory.free.bytes"] + (float)result["system.memory.used.bytes"];
            // Free plus used bytes must match the installed size within one part in a million.
            // With 16 GiB (17,179,869,184 bytes) the tolerance is about 17,180 bytes, which covers
            // float rounding, whose step at that size is 2,048.
            Assert.Equal(Util.InstalledPhysicalMemoryBytes, bytes, Util.InstalledPhysicalMemoryBytes * 1e-6);
            // The two memory percentages must add up to 100 within 0.02.
            Assert.Equal(100f, (float)result["system.memory.free.percent"] + (float)result["system.memory.used.percent"], 0.02f);
            Assert.Equal(42L, result["event.timestamp"]);
        }

        [Fact]
        public void CPUCoreReportsFivePercentagesForEachProcessor()
        {
            var metric = new CPUCore();
            metric.Collect();
            Thread.Sleep(500);

            var result = metric.Collect();

            // The core numbers must run 0 to ProcessorCount - 1 in order; with 4 processors that
            // is 0, 1, 2, 3.
            Assert.Equal(Environment.ProcessorCount, result["system.cpu.cores"]);
            var cores = (List<Dictionary<string, object>>)result["system.cpu.core"];
            Assert.Equal(Enumerable.Range(0, Environment.ProcessorCount), cores.Select(core => (int)core["system.cpu.core"]));
            Assert.All(cores, core =>
            {
                var percents = core.Where(entry => entry.Key.EndsWith(".percent")).ToDictionary(entry => entry.Key, entry => (float)entry.Value);
                // Each core entry must hold exactly five keys ending in .percent, each within 0 to
                // 100.
                Assert.Equal(5, percents.Count);
                Assert.All(percents.Values, percent => Assert.InRange(percent, 0f, 100f));
                // Busy and idle time are read a moment apart, so they add up to about 100.
                Assert.InRange(percents["system.cpu.core.percent"] + percents["system.cpu.core.idle.percent"], 90f, 110f);
            });
        }

        [Fact]
        public void ActiveProcessListsAChildProcessWithItsPathAndOwner()
        {
            // The child sleeps for 30 seconds, so it is still running when Collect lists
            // processes.
            using var child = Process.Start("/usr/bin/sleep", "30");
            try
            {
                var result = new ActiveProcess().Collect();

                var processes = (List<Dictionary<string, object>>)result["system.active.process"];
                // Exactly one entry may carry the child's PID.
                var entry = Assert.Single(processes, process => (int)process["system.active.process.id"] == child.Id);
                // The entry's name is PID|name; PID 1234 gives "1234|sleep".
                Assert.Equal($"{child.Id}|sleep", entry["system.active.process"]);
                Assert.Equal("/usr/bin/sleep", entry["system.active.process.execution.path"]);
                Assert.Equal($"{Environment.MachineName}\\{Environment.UserName}", entry["system.active.process.user"]);
                Assert.Equal(new List<string> { "system.active.process" }, result["state.metrics"]);
            }
            finally
            {
                // The child is killed even when an assert throws, so it does not linger for its 30
                // seconds.
                child.Kill();
            }
        }

        [Fact]
        public void ActiveServiceShowsPendingStatesAndGivenLogonAccounts()
        {
            // Each line is tab-separated: name, display name, start type, status and logon
            // account. The second line's account is empty.
            var result = CollectServices(
                "W32Time\tWindows Time\tManual\tStartPending\tNT AUTHORITY\\LocalService",
                "wuauserv\tWindows Update\tManual\tStopped\t");

            var services = (List<Dictionary<string, object>>)result["system.active.service"];
            // StartPending must show as "Start Pending". A given account is reported, and an empty
            // one leaves the logon key out.
            Assert.Equal("Start Pending", services[0]["system.active.service.state"]);
            Assert.Equal("NT AUTHORITY\\LocalService", services[0]["system.active.service.logon.user"]);
            Assert.Equal("Stopped", services[1]["system.active.service.state"]);
            Assert.False(services[1].ContainsKey("system.active.service.logon.user"));
        }

        [Fact]
        public void CPUMemoryWithoutInstalledMemoryGivesOnlyTheCpuAndReloadsTheSize()
        {
            var metric = new CPUMemory();
            // The size is zeroed after the metric is built, so Collect meets it unset.
            Util.InstalledPhysicalMemoryBytes = 0;

            var result = metric.Collect();

            Assert.Contains("system.cpu.percent", result.Keys);
            Assert.DoesNotContain(result.Keys, key => key.StartsWith("system.memory"));
            // The first Collect gives no memory keys but must reload the size, so the next Collect
            // includes them.
            Assert.True(Util.InstalledPhysicalMemoryBytes > 0);
            Assert.Contains("system.memory.used.bytes", metric.Collect().Keys);
        }

        [Fact]
        public void ActiveServiceSkipsABadServiceAndGivesNothingWithoutServices()
        {
            // "Waiting" is not a ServiceControllerStatus name, so parsing that line's status
            // throws. Only that service may be dropped, and Spooler must remain.
            var result = CollectServices(
                "Broken\tBroken Service\tManual\tWaiting\t",
                "Spooler\tPrint Spooler\tAutomatic\tRunning\tLocalSystem");

            var services = (List<Dictionary<string, object>>)result["system.active.service"];
            Assert.Equal("Spooler", Assert.Single(services)["system.active.service"]);
            // With no lines the file is empty, so there are no services and the result must be an
            // empty dictionary.
            Assert.Empty(CollectServices());
        }

        private static Dictionary<string, object> CollectServices(params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            // The variable is process-wide, so it must be cleared again, which the finally block
            // does.
            Environment.SetEnvironmentVariable("SERVICES_FILE", path);
            try
            {
                return new ActiveService().Collect();
            }
            finally
            {
                // Runs even if Collect throws, so later tests see no services file.
                Environment.SetEnvironmentVariable("SERVICES_FILE", null);
                File.Delete(path);
            }
        }
    }
}
