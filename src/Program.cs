/*
 * Runs the agent: it loads the installed memory size if it is not loaded yet, then loops forever.
 * Each round collects the four metrics in turn and writes every non-empty result as one JSON line
 * to standard output, then pauses five seconds before the next round.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zenrerix.Metric.Agent
{
    public static class Program
    {
        public static void Main()
        {
            Util.SetMetricAgentConfigs();
            var metrics = new List<IMetric> { new CPUMemory(), new CPUCore(), new ActiveProcess(), new ActiveService() };

            while (true)
            {
                foreach (var metric in metrics)
                {
                    var result = metric.Collect();
                    if (result.Count > 0)
                    {
                        Console.WriteLine(Util.ToJSON(result));
                    }
                }

                Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }
    }
}
