// Stand-in for the maker's Proline.CommonUtils library (not served by any registry):
// per-minute metric totals.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Proline.CommonUtils.Metrics
{
    /// <summary>
    /// Sums AddMetric values per (name, key, metric); once a minute has ended, the callback gets
    /// that minute's totals. A minute with no metrics sends nothing.
    /// </summary>
    public class MetricsRecordsManager
    {
        public delegate void OnMetricsMinuteEventFunc(DateTime minute, Dictionary<(string Name, string Key, string Metric), long> totals);

        private readonly OnMetricsMinuteEventFunc _onMetricsMinuteEventFunc;
        private readonly Action<Exception, string> _onError;
        private readonly ConcurrentDictionary<DateTime, ConcurrentDictionary<(string, string, string), long>> _minutes = new();
        private readonly Timer _timer;

        public MetricsRecordsManager(OnMetricsMinuteEventFunc onMetricsMinuteEventFunc, Action<Exception, string> onError = null)
        {
            _onMetricsMinuteEventFunc = onMetricsMinuteEventFunc;
            _onError = onError;
            _timer = new Timer(_ => FlushEndedMinutes(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        public void AddMetric(string name, string key, string metric, long value)
        {
            var totals = _minutes.GetOrAdd(CurrentMinute(), _ => new ConcurrentDictionary<(string, string, string), long>());
            totals.AddOrUpdate((name, key, metric), value, (_, sum) => sum + value);
        }

        private void FlushEndedMinutes()
        {
            var current = CurrentMinute();
            foreach (var minute in _minutes.Keys.Where(x => x < current).OrderBy(x => x))
            {
                if (!_minutes.TryRemove(minute, out var totals)) continue;
                try
                {
                    _onMetricsMinuteEventFunc?.Invoke(minute, totals.ToDictionary(x => x.Key, x => x.Value));
                }
                catch (Exception ex)
                {
                    _onError?.Invoke(ex, $"metrics callback for minute {minute:u}");
                }
            }
        }

        private static DateTime CurrentMinute()
        {
            var now = DateTime.UtcNow;
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
        }
    }
}
