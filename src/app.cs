/*
 * Starts the client by launching one headless bundled Chromium through Playwright and exposing it
 * as SharedBrowser. It then loops through login and membership checks, builds the services the
 * main window needs, and puts an icon with a menu in the system tray. A failed browser start or a
 * cancelled login ends the application before any services are created. On exit, the tray icon,
 * the browser and the Playwright driver are released in that order.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Playwright;
using CloudSentinel.Client.Data;
using CloudSentinel.Client.Services;

namespace CloudSentinel.Client
{
    /// <summary>
    /// 应用程序入口及启动逻辑
    /// </summary>
    public partial class App : Application
    {
        // 系统托盘图标
        private System.Windows.Forms.NotifyIcon _notifyIcon;

        // 共享的 Playwright 浏览器实例
        public static IBrowser SharedBrowser { get; private set; }

        // Playwright 驱动实例，退出时释放
        private IPlaywright _playwright;

        /// <summary>
        /// 程序启动入口
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // 显式设置：仅在显式调用 Shutdown 时关闭应用程序
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Because shutdown is set to explicit just above, closing the login dialog or hiding
            // the main window does not end the process. It ends only through Shutdown calls such
            // as the tray Exit item.
            base.OnStartup(e);

            // 初始化浏览器（优先使用捆绑档的浏览器）
            try
            {
                _playwright = await Playwright.CreateAsync();
                // 检测捆绑的 Chromium 可执行文件路径
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string exePath = System.IO.Path.Combine(baseDir, ".playwright", "chromium-*", "chrome.exe");
                // 找到实际存在的 chromium 文件夹
                var dirs = System.IO.Directory.GetDirectories(
                    System.IO.Path.Combine(baseDir, ".playwright"), "chromium-*");
                // The first folder matching chromium-* is used. If none exists, the thrown
                // exception goes to the same catch as a failed launch. A missing .playwright
                // folder also ends up there, because GetDirectories throws.
                if (dirs.Length > 0)
                {
                    exePath = System.IO.Path.Combine(dirs.First(), "chrome.exe");
                }
                else
                {
                    throw new Exception("未找到捆绑的 Chromium 浏览器");
                }
                SharedBrowser = await _playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
                {
                    Headless = true,
                    ExecutablePath = exePath,
                    Args = new[] { "--disable-gpu", "--no-sandbox" }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"浏览器启动失败: {ex.Message}\n请确认软件完整性。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // Shutdown does not stop this method, so the return keeps the rest of startup from
                // running.
                Shutdown();
                return;
            }

            // 初始化核心服务
            var db = new LocalDatabase();
            var apiService = new ApiService("https://api.monitor.example/"); // 生产环境 API
            var authService = new AuthService(apiService, db);

            // 登录与会员验证循环
            bool isAuthenticated = false;
            // Each pass opens a new LoginWindow. A successful login whose membership check fails
            // shows the reason and starts over, so only a valid member reaches the code below.
            while (!isAuthenticated)
            {
                // 登录
                var login = new LoginWindow(authService);
                if (login.ShowDialog() != true)
                {
                    // 用户取消登录
                    Shutdown();
                    return;
                }

                // 检查会员
                if (!authService.IsMemberValid())
                {
                    MessageBox.Show($"登录失败：{authService.LastErrorMessage ?? "会员验证不通过"}。请重新登录。", "权限不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue; // 重新登录
                }

                isAuthenticated = true;
            }

            // 登录和会员验证已完成，初始化剩余服务
            var taskSync = new TaskSyncService(apiService, db);
            var probeService = new ProbeService();
            var scheduler = new SchedulerService(probeService, db);
            var reportService = new ReportService(apiService, db);

            // 启动主窗口
            MainWindow main = new MainWindow(db, apiService, taskSync, probeService, scheduler, reportService, authService);

            // 设置托盘图标
            try
            {
                System.Drawing.Icon customIcon = LoadIconFromPng("Resources/logo.png");
                _notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = customIcon,
                    Visible = true,
                    Text = "云哨兵监控客户端"
                };
            }
            catch
            {
                // Any failure loading the PNG, such as a missing file, falls back to the stock
                // application icon.
                _notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = System.Drawing.SystemIcons.Application,
                    Visible = true,
                    Text = "云哨兵监控客户端"
                };
            }
            // 双击托盘图标显示主窗口
            _notifyIcon.DoubleClick += (s, ev) =>
            {
                // Also restores a minimized window, not only a hidden one.
                main.Show();
                main.WindowState = System.Windows.WindowState.Normal;
            };
            // 托盘右键菜单
            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            contextMenu.Items.Add("显示主界面", null, (s, ev) => main.Show());
            contextMenu.Items.Add("退出", null, (s, ev) => Shutdown());
            _notifyIcon.ContextMenuStrip = contextMenu;

            // 显示主窗口
            main.Show();
        }

        /// <summary>
        /// 程序退出时关闭托盘图标并关闭共享 Playwright 浏览器
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // 清理资源
            _notifyIcon?.Dispose();

            // 关闭共享浏览器
            if (SharedBrowser != null)
            {
                // 等待关闭完成，进程结束前浏览器已退出
                SharedBrowser.CloseAsync().Wait();
            }
            // The driver is disposed only after the browser has closed, because the Wait above
            // blocks until then.
            _playwright?.Dispose();

            base.OnExit(e);
        }

        /// <summary>
        /// 从 PNG 图片创建图标
        /// </summary>
        private System.Drawing.Icon LoadIconFromPng(string path)
        {
            // 从 PNG 图片创建图标
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(path))
            {
                // The relative path resolves against the current working directory. The icon wraps
                // the handle from GetHicon, and the bitmap is disposed after the icon is created.
                return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
