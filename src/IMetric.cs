/*
 * Each collector implements Collect, which returns one sample as named values; timeStamp may be
 * given or left null.
 */
using System.Collections.Generic;

namespace Zenrerix.Metric.Agent
{
    public interface IMetric
    {
        Dictionary<string, object> Collect(long? timeStamp = null);
    }
}
