/*
 * Fetches the task list from the server and replaces the local one; ApiService must be logged in
 * first.
 */
using System.Threading.Tasks;
using CloudSentinel.Client.Data;

namespace CloudSentinel.Client.Services
{
    /// <summary>
    /// 从服务器同步监控任务，替换本地任务列表
    /// </summary>
    public class TaskSyncService
    {
        private readonly ApiService _apiService;
        private readonly LocalDatabase _db;

        public TaskSyncService(ApiService apiService, LocalDatabase db)
        {
            _apiService = apiService;
            _db = db;
        }

        public async Task Sync()
        {
            // If the fetch throws, ReplaceTasks is never reached and the local tasks stay.
            _db.ReplaceTasks(await _apiService.GetTasks());
        }
    }
}
