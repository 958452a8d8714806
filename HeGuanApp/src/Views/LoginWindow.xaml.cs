/*
 * Login window. It prefills the account fields, then replaces the username with the one saved from
 * the last login, if any. Pressing Enter in the password box or clicking the button runs
 * Login_Click, which validates the input and calls LoginService. On success it stores the tokens
 * and the username in TokenStorage, opens MainWindow and closes itself. _isLoggingIn blocks
 * overlapping attempts while the request is awaited.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace HeGuanApp.Views;

/// <summary>
/// 登录窗口
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Set before the await and reset in finally, so repeated Enter presses or clicks during a
    /// request are ignored, and any outcome, including an exception, allows a retry.
    /// </summary>
    private bool _isLoggingIn = false;

    public LoginWindow()
    {
        InitializeComponent();

        // 预填密码（可根据需要删除或改为保存的密码）
        PasswordBox.Password = "<password>";

        // This default is overwritten below when TokenStorage holds a saved username.
        UsernameTextBox.Text = "dealer01";

        // 支持回车登录
        PasswordBox.KeyDown += PasswordBox_KeyDown;

        // 尝试加载上次保存的用户名
        var (savedUsername, _, _) = Services.ServiceLocator.TokenStorage.GetUserInfo();
        if (!string.IsNullOrEmpty(savedUsername))
        {
            UsernameTextBox.Text = savedUsername;
        }
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Login_Click does not read its arguments, so passing nulls is enough to reuse it.
            Login_Click(null, null);
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (_isLoggingIn) return;

        // The username is trimmed but the password is not, so spaces inside a password are kept; a
        // whitespace-only password is still rejected below.
        var usrName = UsernameTextBox.Text.Trim();
        var pwd     = PasswordBox.Password;

        // 简单验证
        if (string.IsNullOrWhiteSpace(usrName))
        {
            ShowError("请输入账号");
            return;
        }
        if (string.IsNullOrWhiteSpace(pwd))
        {
            ShowError("请输入密码");
            return;
        }

        _isLoggingIn = true;
        ClearError();

        try
        {
            var (success, msg, token, refreshToken) = await Services.ServiceLocator.LoginService.LoginAsync(usrName, pwd);

            // Success also requires a non-empty token. A success reply without a token is shown as
            // a failure.
            if (success && !string.IsNullOrEmpty(token))
            {
                Services.ServiceLocator.TokenStorage.SaveToken(token!);
                if (!string.IsNullOrEmpty(refreshToken))
                    Services.ServiceLocator.TokenStorage.SaveRefreshToken(refreshToken!);
                // Only the username is meaningful here. It is what the constructor reads back to
                // prefill the field next time.
                Services.ServiceLocator.TokenStorage.SaveUserInfo(usrName, "", 0);

                // 跳转主窗口
                var mainWindow = new MainWindow(usrName);
                mainWindow.Show();
                Close();
            }
            else
            {
                // A null or blank server message becomes the generic "登录失败".
                ShowError(string.IsNullOrWhiteSpace(msg) ? "登录失败" : msg!);
                Debug.WriteLine("校验失败：" + msg);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the login call are shown in the error label instead of propagating
            // out of this async void handler.
            ShowError("登录出错：" + ex.Message);
        }
        finally
        {
            _isLoggingIn = false;
        }
    }

    private void ShowError(string message)
    {
        ErrorMessageText.Text = message;
        ErrorMessageText.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        // Only the visibility changes. The old text stays until the next ShowError overwrites it.
        ErrorMessageText.Visibility = Visibility.Collapsed;
    }
}
