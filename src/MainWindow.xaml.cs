/*
 * Shows the local task list and the latest 100 results, and drives syncing and manual probing from
 * the UI. On load it syncs tasks before starting the scheduler, so the first round probes the
 * fresh list. After every round that probed something, unreported results are uploaded and both
 * grids are reloaded from the database.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using CloudSentinel.Client.Data;
using CloudSentinel.Client.Services;

namespace CloudSentinel.Client
{
    /// <summary>
    /// 主窗口：任务、最近检测结果与手动检测
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly LocalDatabase _db;
        private readonly TaskSyncService _taskSync;
        private readonly ProbeService _probeService;

        public MainWindow(LocalDatabase db, ApiService apiService, TaskSyncService taskSync, ProbeService probeService,
            SchedulerService scheduler, ReportService reportService, AuthService authService)
        {
            InitializeComponent();
            _db = db;
            _taskSync = taskSync;
            _probeService = probeService;
            Title = $"云哨兵监控客户端 - {authService.GetCachedOpenId()}";
            // 每轮检测后上报结果并刷新列表
            scheduler.ProbesCompleted += async (s, e) =>
            {
                await reportService.Report();
                // Dispatcher.Invoke runs the grid update on the window's thread, whichever thread
                // the handler resumes on.
                Dispatcher.Invoke(RefreshLists);
            };
            Loaded += async (s, e) =>
            {
                // SyncTasks catches every exception, so the scheduler still starts after a failed
                // sync and uses the tasks already in the database.
                await SyncTasks();
                scheduler.Start();
            };
        }

        private async void BtnSync_Click(object sender, RoutedEventArgs e)
        {
            await SyncTasks();
        }

        private async void BtnProbe_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new InputDialog("请输入要检测的网址", "https://") { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // A manual probe is only displayed, never saved; a null StatusCode or Error prints as
            // empty.
            var result = await _probeService.Probe(dialog.Value.Trim());
            txtStatus.Text = $"{(result.Success ? "正常" : "异常")} {result.StatusCode} {result.ElapsedMs} ms {result.Error}";
        }

        private async Task SyncTasks()
        {
            try
            {
                await _taskSync.Sync();
                txtStatus.Text = "任务已同步";
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"同步任务失败: {ex.Message}";
            }
            RefreshLists();
        }

        private void RefreshLists()
        {
            // Both grids get fresh lists from the database rather than updated collections.
            gridTasks.ItemsSource = _db.GetTasks();
            gridResults.ItemsSource = _db.GetLatestResults(100);
        }

        // 已关闭的窗口无法再显示，所以只隐藏；退出由托盘菜单完成
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
