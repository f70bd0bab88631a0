/*
 * Runs the client services against ApiStubServer and a Chromium that StubFixture starts once for
 * the class, with each test on its own temporary SQLite file. The tests cover login and
 * membership, a full sync, probe and report cycle, and an unreachable API. MemberExpireAt is
 * static, so each test sets the expiry it needs before logging in.
 */
using CloudSentinel.Client.Data;
using CloudSentinel.Client.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Playwright;
using Xunit;

namespace CloudSentinel.Client.Tests
{
    public class ClientTests(StubFixture fixture) : IClassFixture<StubFixture>
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database file name.
        /// </summary>
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"cloudsentinel-{Guid.NewGuid():N}.db");

        [Fact]
        public async Task LoginCachesOpenIdAndMembershipFollowsExpiry()
        {
            ApiStubServer.MemberExpireAt.Clear();
            var auth = new AuthService(new ApiService(fixture.BaseUrl), new LocalDatabase(_dbPath));

            Assert.False(await auth.Login("demo", "wrong"));
            Assert.Equal("OpenID 或密码错误", auth.LastErrorMessage);
            Assert.True(await auth.Login("demo", "demo123"));
            // A second AuthService on the same file shows the OpenID was persisted, not only held
            // in memory.
            Assert.Equal("demo", new AuthService(new ApiService(fixture.BaseUrl), new LocalDatabase(_dbPath)).GetCachedOpenId());
            Assert.False(auth.IsMemberValid());
            Assert.Equal("该账号未开通会员", auth.LastErrorMessage);

            // Membership is judged from the last login's answer, so after each change to
            // MemberExpireAt the test logs in again.
            ApiStubServer.MemberExpireAt["demo"] = DateTimeOffset.UtcNow.AddDays(30);
            Assert.True(await auth.Login("demo", "demo123"));
            Assert.True(auth.IsMemberValid());
            ApiStubServer.MemberExpireAt["demo"] = DateTimeOffset.UtcNow.AddDays(-1);
            Assert.True(await auth.Login("demo", "demo123"));
            Assert.False(auth.IsMemberValid());
            Assert.StartsWith("会员已于", auth.LastErrorMessage);
        }

        [Fact]
        public async Task SyncProbeAndReportTasks()
        {
            var db = new LocalDatabase(_dbPath);
            var api = new ApiService(fixture.BaseUrl);
            ApiStubServer.MemberExpireAt["demo"] = DateTimeOffset.UtcNow.AddDays(30);
            var auth = new AuthService(api, db);
            Assert.True(await auth.Login("demo", "demo123") && auth.IsMemberValid());

            await new TaskSyncService(api, db).Sync();
            // The order follows task ids: the first URL is the server's /sample page and the
            // second is port 2 on the local host.
            Assert.Equal(new[] { fixture.BaseUrl + "sample", "http://127.0.0.1:2/" }, db.GetTasks().Select(t => t.Url));

            var scheduler = new SchedulerService(new ProbeService(), db);
            int passes = 0;
            scheduler.ProbesCompleted += (s, e) => passes++;
            Assert.Equal(2, await scheduler.RunOnce());
            var results = db.GetUnreportedResults();
            Assert.True(results[0].Success);
            Assert.Equal(200, results[0].StatusCode);
            Assert.False(results[1].Success);
            Assert.Contains("ERR_CONNECTION_REFUSED", results[1].Error);
            // Both tasks were just probed, so a second round finds nothing due and raises no
            // event, leaving passes at 1.
            Assert.Equal(0, await scheduler.RunOnce());
            Assert.Equal(1, passes);

            var report = new ReportService(api, db);
            Assert.Equal(2, await report.Report());
            Assert.Equal(2, ApiStubServer.Reports.Count);
            Assert.Empty(db.GetUnreportedResults());
            Assert.Equal(0, await report.Report());
        }

        [Fact]
        public async Task LoginThrowsAndReportKeepsResultsWhenApiIsUnreachable()
        {
            var db = new LocalDatabase(_dbPath);
            var api = new ApiService("http://127.0.0.1:2/");
            db.AddResult(new ProbeResult { Url = "http://127.0.0.1/", Success = true, CheckedAt = DateTimeOffset.UtcNow });

            // Nothing answers on port 2, so the connection failure throws from Login rather than
            // returning false.
            await Assert.ThrowsAsync<HttpRequestException>(() => new AuthService(api, db).Login("demo", "demo123"));
            Assert.Equal(0, await new ReportService(api, db).Report());
            // Report absorbed the network error and left the row unreported.
            Assert.Single(db.GetUnreportedResults());
        }
    }

    /// <summary>
    /// 在 127.0.0.1 的空闲端口上启动 API 替身，并启动共享的 Chromium
    /// </summary>
    public class StubFixture : IAsyncLifetime
    {
        private WebApplication _stub;
        private IPlaywright _playwright;

        public string BaseUrl { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port. Urls is read after StartAsync so it holds
            // the bound address, and the added slash lets ApiService resolve api/ paths under it.
            _stub = ApiStubServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await _stub.StartAsync();
            BaseUrl = _stub.Urls.First() + "/";
            _playwright = await Playwright.CreateAsync();
            // ProbeService opens its pages in this browser.
            App.SharedBrowser = await _playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                ExecutablePath = "/usr/bin/chromium",
                Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-background-networking" }
            });
        }

        public async Task DisposeAsync()
        {
            // The browser is closed before Playwright is disposed.
            await App.SharedBrowser.CloseAsync();
            _playwright.Dispose();
            await _stub.StopAsync();
        }
    }
}

namespace CloudSentinel.Client
{
    /// <summary>
    /// 测试用的 App 替身：WPF 的 App 无法在 Linux 上加载
    /// </summary>
    public static class App
    {
        /// <summary>
        /// Set by StubFixture before any probe and closed in its DisposeAsync.
        /// </summary>
        public static IBrowser SharedBrowser { get; set; }
    }
}
