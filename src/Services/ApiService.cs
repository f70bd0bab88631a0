/*
 * Wraps the HTTP calls to the monitoring server. A successful Login stores a bearer token on this
 * instance's HttpClient, so GetTasks and SendReports must follow it on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using CloudSentinel.Client.Data;

namespace CloudSentinel.Client.Services
{
    /// <summary>
    /// 云哨兵 API 客户端；环境变量 CLOUDSENTINEL_API 存在时取代传入的地址
    /// </summary>
    public class ApiService
    {
        private readonly HttpClient _httpClient;

        public ApiService(string baseUrl)
        {
            _httpClient = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("CLOUDSENTINEL_API") ?? baseUrl) };
        }

        /// <summary>
        /// 登录并保存令牌；401 时返回服务器的提示，其余失败抛出异常
        /// </summary>
        public async Task<(bool Success, DateTimeOffset? MemberExpireAt, string Message)> Login(string openId, string password)
        {
            using var response = await _httpClient.PostAsJsonAsync("api/auth/login", new { openId, password });
            // Only a 401 is read as a refusal with a message. Other error codes throw
            // HttpRequestException, as does an unreachable server.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                response.EnsureSuccessStatusCode();
            }
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            if (!response.IsSuccessStatusCode)
            {
                return (false, null, body.GetProperty("message").GetString());
            }
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
            // A JSON null for memberExpireAt gives a null expiry.
            return (true, body.GetProperty("memberExpireAt").Deserialize<DateTimeOffset?>(), null);
        }

        public Task<List<MonitorTask>> GetTasks()
        {
            // Throws on an error status.
            return _httpClient.GetFromJsonAsync<List<MonitorTask>>("api/tasks");
        }

        public async Task SendReports(List<ProbeResult> results)
        {
            using var response = await _httpClient.PostAsJsonAsync("api/reports", results);
            response.EnsureSuccessStatusCode();
        }
    }
}
