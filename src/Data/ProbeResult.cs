/*
 * One probe outcome. SQLite supplies Id when rows are read back, SchedulerService sets TaskId, and
 * StatusCode is null when navigation threw or gave no response.
 */
using System;

namespace CloudSentinel.Client.Data
{
    /// <summary>
    /// 一次检测的结果
    /// </summary>
    public class ProbeResult
    {
        public long Id { get; set; }
        public long? TaskId { get; set; }
        public string Url { get; set; }
        public int? StatusCode { get; set; }
        public bool Success { get; set; }
        public long ElapsedMs { get; set; }
        public DateTimeOffset CheckedAt { get; set; }
        public string Error { get; set; }
    }
}
