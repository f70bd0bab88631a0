/*
 * Runs probe rounds on a five-second timer. Each round probes every due task in turn and saves its
 * result, then raises ProbesCompleted if anything was probed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudSentinel.Client.Data;

namespace CloudSentinel.Client.Services
{
    /// <summary>
    /// 每 5 秒检测距上次检测已过间隔的任务并保存结果；一轮结束后才计时下一轮，任务不会被重复检测
    /// </summary>
    public class SchedulerService
    {
        private readonly ProbeService _probeService;
        private readonly LocalDatabase _db;

        public SchedulerService(ProbeService probeService, LocalDatabase db)
        {
            _probeService = probeService;
            _db = db;
        }

        public event EventHandler ProbesCompleted;

        public async void Start()
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            do
            {
                // RunOnce is awaited before the timer is awaited, so rounds never overlap; the
                // first round runs at once.
                await RunOnce();
            }
            while (await timer.WaitForNextTickAsync());
        }

        public async Task<int> RunOnce()
        {
            int count = 0;
            foreach (var task in _db.GetTasks())
            {
                // 从未检测过（LastProbeAt 为 null）时比较结果为 false，任务即到期
                if (DateTimeOffset.Now - task.LastProbeAt < TimeSpan.FromSeconds(task.IntervalSeconds))
                {
                    continue;
                }
                var result = await _probeService.Probe(task.Url);
                result.TaskId = task.Id;
                _db.AddResult(result);
                count++;
            }
            if (count > 0)
            {
                ProbesCompleted?.Invoke(this, EventArgs.Empty);
            }
            return count;
        }
    }
}
