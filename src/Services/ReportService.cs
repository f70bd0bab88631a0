/*
 * Uploads all unreported results in one request and flags them in the database only after the
 * server has accepted them.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CloudSentinel.Client.Data;

namespace CloudSentinel.Client.Services
{
    /// <summary>
    /// 上报未上报的检测结果；发送失败时结果留待下次
    /// </summary>
    public class ReportService
    {
        private readonly ApiService _apiService;
        private readonly LocalDatabase _db;

        public ReportService(ApiService apiService, LocalDatabase db)
        {
            _apiService = apiService;
            _db = db;
        }

        public async Task<int> Report()
        {
            var results = _db.GetUnreportedResults();
            if (results.Count == 0)
            {
                return 0;
            }
            try
            {
                await _apiService.SendReports(results);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Network errors and timeouts leave the rows unreported for the next call, while
                // other exceptions propagate.
                return 0;
            }
            // GetUnreportedResults is ordered by id, so the last item's id covers every sent row.
            _db.MarkReported(results[^1].Id);
            return results.Count;
        }
    }
}
