/*
 * Lets the signed-in user change their password. Confirm_Click reads the three password boxes and
 * runs ValidateInputs, which returns the first error message or null. Errors appear in
 * ErrorTextBlock, not in a dialog. After the user confirms with Yes, ModifyPasswordAsync sends the
 * request with the stored token while the window is disabled. On success it clears the saved
 * login, opens a new LoginWindow and closes both this window and the application's MainWindow.
 */
using HeGuanApp.Services;
using System;
using System.Windows;

namespace HeGuanApp.Views
{
    /// <summary>
    /// ModifyPasswordWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ModifyPasswordWindow : Window
    {
        /// <summary>
        /// Taken from ServiceLocator, so it is the same shared service instance that MainWindow
        /// uses.
        /// </summary>
        private readonly HttpService _httpService;

        public ModifyPasswordWindow()
        {
            InitializeComponent();
            _httpService = ServiceLocator.HttpService;

            // 加载完成后焦点在第一个输入框
            Loaded += ModifyPasswordWindow_Loaded;
        }

        /// <summary>
        /// 窗口加载事件
        /// </summary>
        private void ModifyPasswordWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 设置焦点到第一个输入框
            OldPasswordBox.Focus();
        }

        /// <summary>
        /// 确认按钮点击事件
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            string oldPassword = OldPasswordBox.Password;
            string newPassword = NewPasswordBox.Password;
            string confirmPassword = ConfirmPasswordBox.Password;

            // 验证输入
            string? errorMsg = ValidateInputs(oldPassword, newPassword, confirmPassword);
            // Any non-empty message stops the flow before the confirmation box, so no request is
            // sent for invalid input.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                ShowError(errorMsg);
                return;
            }

            // 隐藏错误信息
            HideError();

            // 确认修改
            var result = MessageBox.Show(
                "确定要修改密码吗？",
                "确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (result != MessageBoxResult.Yes)
                return;

            // 调用修改密码 API
            await ModifyPasswordAsync(oldPassword, newPassword);
        }

        /// <summary>
        /// 验证输入
        /// </summary>
        private string? ValidateInputs(string oldPassword, string newPassword, string confirmPassword)
        {
            // 验证原密码
            if (string.IsNullOrEmpty(oldPassword))
            {
                return "请输入原密码";
            }

            // 验证新密码
            if (string.IsNullOrEmpty(newPassword))
            {
                return "请输入新密码";
            }

            // 验证新密码长度
            if (newPassword.Length < 6 || newPassword.Length > 20)
            {
                return "新密码长度应为 6-20 位";
            }

            // 验证确认密码
            if (string.IsNullOrEmpty(confirmPassword))
            {
                return "请输入确认密码";
            }

            // 验证两次密码一致
            if (newPassword != confirmPassword)
            {
                return "两次输入的密码不一致";
            }

            // 验证新密码与原密码不同
            if (oldPassword == newPassword)
            {
                return "新密码不能与原密码相同";
            }

            return null;
        }

        /// <summary>
        /// 调用修改密码 API
        /// </summary>
        private async System.Threading.Tasks.Task ModifyPasswordAsync(string oldPassword, string newPassword)
        {
            try
            {
                // Disables every control in the window, so the user cannot click Confirm again
                // while the request is pending.
                IsEnabled = false;

                var token = ServiceLocator.TokenStorage.GetToken();

                // This branch closes the window without re-enabling it, because nothing in the
                // window is used after the close.
                if (string.IsNullOrEmpty(token))
                {
                    MessageBox.Show("未登录，请重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                    return;
                }

                var request = new ModifyPasswordRequest
                {
                    OldPassword = oldPassword,
                    NewPassword = newPassword,
                    ConfirmPassword = newPassword
                };

                var (success, msg, _) = await _httpService.ModifyPasswordAsync(request, token);

                // Re-enabled before the result is handled, so the failure path leaves the form
                // editable for another try.
                IsEnabled = true;

                if (success)
                {
                    MessageBox.Show("密码修改成功，请重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);

                    // 关闭当前窗口
                    Close();

                    // 清除登录信息并打开登录窗口
                    ServiceLocator.TokenStorage.ClearLoginInfo();
                    var loginWindow = new LoginWindow();
                    loginWindow.Show();

                    // 关闭主窗口
                    var mainWindow = Application.Current.MainWindow;
                    // MainWindow's constructor assigns itself to Application.Current.MainWindow,
                    // so this closes the window the user was working in, after the new LoginWindow
                    // is shown.
                    mainWindow?.Close();
                }
                else
                {
                    ShowError(msg ?? "修改失败");
                }
            }
            catch (Exception ex)
            {
                // The exception path has to restore IsEnabled itself, because the reset after the
                // awaited call is skipped when that call throws.
                IsEnabled = true;
                ShowError($"修改失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        private void ShowError(string message)
        {
            ErrorTextBlock.Text = message;
            ErrorTextBlock.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 隐藏错误信息
        /// </summary>
        private void HideError()
        {
            ErrorTextBlock.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
