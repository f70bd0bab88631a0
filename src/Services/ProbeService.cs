/*
 * Opens a URL in a new page of App.SharedBrowser, which must be set first, and turns the outcome
 * into an unsaved ProbeResult.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CloudSentinel.Client.Data;
using Microsoft.Playwright;

namespace CloudSentinel.Client.Services
{
    /// <summary>
    /// 在共享浏览器中打开网址；导航失败也作为结果返回
    /// </summary>
    public class ProbeService
    {
        public async Task<ProbeResult> Probe(string url)
        {
            var result = new ProbeResult { Url = url, CheckedAt = DateTimeOffset.UtcNow };
            var stopwatch = Stopwatch.StartNew();
            var page = await App.SharedBrowser.NewPageAsync();
            try
            {
                var response = await page.GotoAsync(url);
                result.StatusCode = response?.Status;
                // Only 200 to 399 counts as success. A null response leaves StatusCode null and
                // Success false, with no Error.
                result.Success = response?.Status is >= 200 and < 400;
            }
            catch (PlaywrightException ex)
            {
                result.Error = ex.Message;
            }
            // The elapsed time includes opening the page.
            result.ElapsedMs = stopwatch.ElapsedMilliseconds;
            await page.CloseAsync();
            return result;
        }
    }
}
