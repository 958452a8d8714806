/*
 * Picks the first window at startup from stored credentials and closes the WebSocket on exit.
 * Startup marks unobserved task exceptions as observed, initializes the service locator before
 * token storage is read, then opens the main window or the login window.
 */
using System;
using System.Windows;

namespace HeGuanApp
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // 捕获未观察到的任务异常，防止进程崩溃
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                args.SetObserved();
            };

            // 初始化服务定位器
            Services.ServiceLocator.Initialize();

            var token = Services.ServiceLocator.TokenStorage.GetToken();
            var (username, playerName, accountId) = Services.ServiceLocator.TokenStorage.GetUserInfo();

            // A saved token alone is not enough: an empty token or a null account id sends the
            // user to login.
            if (!string.IsNullOrEmpty(token) && accountId != null)
            {
                // A missing username becomes an empty string.
                var mainWindow = new Views.MainWindow(username ?? "");
                mainWindow.Show();
            }
            else
            {
                var loginWindow = new Views.LoginWindow();
                loginWindow.Show();
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // 进程退出前断开 WS 连接
            try
            {
                // The wait caps shutdown at two seconds; if disconnecting takes longer, exit
                // continues without it.
                Services.ServiceLocator.ImWebSocket.DisconnectAsync(graceful: true)
                    .Wait(TimeSpan.FromSeconds(2));
            }
            catch { /* 忽略异常 */ }
        }
    }
}
