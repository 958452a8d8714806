using HeGuanApp.Services;
using HeGuanApp.Views.Pages;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace HeGuanApp.Views
{
    public partial class MainWindow : Window
    {
        private readonly HttpService _httpService;
        private string _username = string.Empty;
        private UserInfo? _userInfo;

        public MainWindow(string username)
        {
            InitializeComponent();
            // WPF makes the first window created the main window, the login window when the
            // program starts without a saved login; the other windows reach this one through it.
            Application.Current.MainWindow = this;
            _httpService = ServiceLocator.HttpService;
            _username = username;
            UsernameLabel.Text = username;

            // 订阅 Token 过期事件
            HttpService.TokenExpired += OnTokenExpired;

            // 订阅 IM 顶号
            ServiceLocator.ImWebSocket.ForceLogout += OnImForceLogout;

            // 加载用户信息
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
#if DEBUG
            var appVersion = "1.0.0.1";
            this.Title += $"[V{appVersion}]";
#endif

        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            HttpService.TokenExpired -= OnTokenExpired;
            ServiceLocator.ImWebSocket.ForceLogout -= OnImForceLogout;
            _ = ServiceLocator.ImWebSocket.DisconnectAsync();
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadUserInfoAsync();
            await ServiceLocator.ImWebSocket.ConnectAsync();
            ShowHome();
        }

        private void OnImForceLogout(object? sender, string tip)
        {
            var message = string.IsNullOrWhiteSpace(tip)
                ? "账号已在其他设备登录，请重新登录。"
                : tip;

            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            ShowLoginWindow();
        }

        /// <summary>
        /// Token 过期处理
        /// </summary>
        private void OnTokenExpired(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                var result = MessageBox.Show("登录已过期，需要重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);

                if (result == MessageBoxResult.OK)
                {
                    ShowLoginWindow();
                }
            });
        }

        /// <summary>
        /// 显示登录窗口
        /// </summary>
        private void ShowLoginWindow()
        {
            _ = ServiceLocator.ImWebSocket.DisconnectAsync();
            ServiceLocator.TokenStorage.ClearLoginInfo();
            var loginWindow = new LoginWindow();
            loginWindow.Show();
            Close();
        }

        // 菜单按钮事件
        private void Home_Click(object sender, RoutedEventArgs e)
        {
            ShowHome();
        }

        /// <summary>
        /// 加载用户信息
        /// </summary>
        private async Task LoadUserInfoAsync()
        {
            try
            {
                var accessToken = ServiceLocator.TokenStorage.GetToken();
                if (string.IsNullOrEmpty(accessToken)) return;
                var (success, msg, data) = await _httpService.GetUserInfoAsync(accessToken);

                if (success && data != null)
                {
                    _userInfo = data;
                    DisplayUserInfo();
                }
            }
            catch
            {
                // 加载失败不阻塞主界面
            }
        }

        /// <summary>
        /// 显示用户信息
        /// </summary>
        private void DisplayUserInfo()
        {
            if (_userInfo == null) return;

            NicknameLabel.Text = _userInfo.NickName ?? "荷官用户";

            // 加载头像
            var avatarUrl = _userInfo.HeadImageThumb ?? _userInfo.HeadImage;
            if (!string.IsNullOrEmpty(avatarUrl))
            {
                LoadAvatar(avatarUrl);
            }
        }

        /// <summary>
        /// 加载头像
        /// </summary>
        private void LoadAvatar(string url)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(url, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                AvatarImageBrush.ImageSource = bitmap;
            }
            catch
            {
                // 头像加载失败使用默认
            }
        }

        private void CustomersGroup_Click(object sender, RoutedEventArgs e)
        {
            ShowCustomersGroup();
        }

        private void ChatHistory_Click(object sender, RoutedEventArgs e)
        {
            ShowChatHistory();
        }

        private void Statistics_Click(object sender, RoutedEventArgs e)
        {
            ShowStatistics();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow
            {
                Owner = this
            };
            settingsWindow.ShowDialog();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("确定要退出程序吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _ = ServiceLocator.ImWebSocket.DisconnectAsync();
                Application.Current.Shutdown();
            }
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("确定要退出登录吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _ = ServiceLocator.ImWebSocket.DisconnectAsync();
                ServiceLocator.TokenStorage.ClearLoginInfo();

                // 打开登录窗口
                var loginWindow = new LoginWindow();
                loginWindow.Show();

                // 关闭主窗口
                Close();
            }
        }

        // 导航方法
        private void ShowHome()
        {
            MainContentControl.Content = new HomePage();
        }

        private void ShowCustomersGroup()
        {
            MainContentControl.Content = new CustomersGroupPage();
        }

        private void ShowChatHistory()
        {
            MainContentControl.Content = new ChatHistoryPage();
        }

        private void ShowStatistics()
        {
            MainContentControl.Content = new StatisticsPage();
        }

        public async void ReloadUser()
        {
            UsernameLabel.Text = _username;
            await LoadUserInfoAsync();
        }
    }
}
