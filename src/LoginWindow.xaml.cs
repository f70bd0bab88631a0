/*
 * Collects an OpenID and password and passes them to the shared AuthService. The window closes
 * with DialogResult true only when Login succeeds, so the caller reads the outcome from
 * ShowDialog. The OpenID field is prefilled from the service's cache, and every failure path
 * reports through ShowError.
 */
using System;
using System.Windows;
using CloudSentinel.Client.Services;

namespace CloudSentinel.Client
{
    /// <summary>
    /// 登录窗口交互逻辑
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly AuthService _authService;

        public LoginWindow(AuthService authService)
        {
            InitializeComponent();
            _authService = authService;
            // A left-button press anywhere on the window's surface drags the window.
            this.MouseLeftButtonDown += (s, e) => DragMove();

            // 预填充缓存的 OpenID
            string cachedOpenId = _authService.GetCachedOpenId();
            if (!string.IsNullOrEmpty(cachedOpenId))
            {
                txtOpenId.Text = cachedOpenId;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application rather than returning false to ShowDialog.
            Application.Current.Shutdown();
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            txtError.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(txtOpenId.Text) || string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                ShowError("请输入 OpenID 和密码");
                return;
            }

            // 禁用按钮防止连击
            this.IsEnabled = false;

            try
            {
                // Only the OpenID is trimmed; the password is passed exactly as typed.
                bool success = await _authService.Login(txtOpenId.Text.Trim(), txtPassword.Password);

                if (success)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // Falls back to a generic message when the service left none.
                    string errorMsg = _authService.LastErrorMessage ?? "登录失败，请检查凭证";
                    ShowError(errorMsg);
                }
            }
            catch (Exception ex)
            {
                ShowError($"网络错误: {ex.Message}");
            }
            finally
            {
                // Runs whether Login returned or threw, so the user can retry after any failure.
                this.IsEnabled = true;
            }
        }

        private void ShowError(string message)
        {
            // UI 操作切回主线程
            Dispatcher.Invoke(() =>
            {
                txttip.Text = message;
                txttip.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 68, 68));
            });
        }
    }
}
