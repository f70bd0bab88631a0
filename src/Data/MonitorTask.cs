/*
 * One monitored URL. LastProbeAt is derived from the task's newest result by
 * LocalDatabase.GetTasks, not stored with it.
 */
using System;

namespace CloudSentinel.Client.Data
{
    /// <summary>
    /// 监控任务（一个网址）
    /// </summary>
    public class MonitorTask
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public int IntervalSeconds { get; set; }
        public DateTimeOffset? LastProbeAt { get; set; }
    }
}
