/*
 * Shows and edits the signed-in user's profile: nickname, sex, signature and avatar. On Loaded it
 * fetches the user info with the stored token and fills the form, closing the window if that
 * fails. Picking an image only previews it and records its path. Save_Click then uploads the image
 * when a path is recorded, sends the updated user info, and asks MainWindow to reload. The two
 * avatar URL fields start from the server's values and are replaced only by a successful upload.
 */
using HeGuanApp.Services;
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace HeGuanApp.Views
{
    /// <summary>
    /// PersonalInfoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PersonalInfoWindow : Window
    {
        private readonly HttpService _httpService;
        private UserInfo? _userInfo;
        /// <summary>
        /// Set only after the chosen file has been decoded for the preview. A non-empty value makes
        /// the save upload the file first.
        /// </summary>
        private string? _selectedAvatarPath;
        /// <summary>
        /// Always sent in the update request. Because it is seeded from the loaded profile, a save
        /// without a new image resends the current avatar.
        /// </summary>
        private string? _uploadedAvatarUrl;
        private string? _uploadedAvatarThumbUrl;

        public PersonalInfoWindow()
        {
            InitializeComponent();
            _httpService = ServiceLocator.HttpService;

            // 加载用户信息
            Loaded += PersonalInfoWindow_Loaded;
        }

        /// <summary>
        /// 窗口加载事件
        /// </summary>
        private async void PersonalInfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadUserInfoAsync();
        }

        /// <summary>
        /// 加载用户信息
        /// </summary>
        private async Task LoadUserInfoAsync()
        {
            try
            {
                var accessToken = ServiceLocator.TokenStorage.GetToken();

                // Without a token the profile cannot be fetched, so the window closes instead of
                // showing an empty form.
                if (string.IsNullOrEmpty(accessToken))
                {
                    MessageBox.Show("未登录，请重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                    return;
                }

                var (success, msg, data) = await _httpService.GetUserInfoAsync(accessToken);

                // Any failure, including a null data payload, shows the server's message and
                // closes the window. The form is never left half-filled.
                if (!success || data == null)
                {
                    MessageBox.Show(msg, "加载失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    return;
                }

                _userInfo = data;

                DisplayUserInfo();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载用户信息失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// 显示用户信息
        /// </summary>
        private void DisplayUserInfo()
        {
            if (_userInfo == null) return;

            // 用户名（只读显示）
            UserNameText.Text = _userInfo.UserName ?? "";

            // 昵称
            NickNameTextBox.Text = _userInfo.NickName ?? "";

            // 性别
            MaleRadio.IsChecked = _userInfo.Sex == 0;
            // Only 0 and 1 are mapped. Any other value leaves both radio buttons unchecked.
            FemaleRadio.IsChecked = _userInfo.Sex == 1;

            // 签名
            SignatureTextBox.Text = _userInfo.Signature ?? "";

            // 保存头像 URL
            _uploadedAvatarUrl = _userInfo.HeadImage;
            // Keeping the current URLs here lets a save without a newly chosen image keep the
            // existing avatar instead of clearing it.
            _uploadedAvatarThumbUrl = _userInfo.HeadImageThumb;

            // 加载头像
            LoadAvatar(_userInfo.HeadImageThumb ?? _userInfo.HeadImage);
        }

        /// <summary>
        /// 加载头像
        /// </summary>
        private void LoadAvatar(string? url)
        {
            // Empty or null URLs keep the default image. A URL that is not absolute makes the Uri
            // constructor throw, and the catch below swallows it.
            if (string.IsNullOrEmpty(url)) return;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(url, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                AvatarImage.Source = bitmap;
            }
            catch
            {
                // 头像加载失败使用默认
            }
        }

        /// <summary>
        /// 选择头像按钮点击事件
        /// </summary>
        private void SelectAvatar_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "选择头像",
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp|所有文件|*.*",
                FilterIndex = 0
            };

            if (openFileDialog.ShowDialog() == true)
            {
                var filePath = openFileDialog.FileName;

                // 检查文件大小
                var fileInfo = new FileInfo(filePath);
                // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, so a file one byte larger is
                // refused.
                if (fileInfo.Length > 5 * 1024 * 1024) // 5MB
                {
                    MessageBox.Show("图片大小不能超过 5MB", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 检查文件格式
                var ext = fileInfo.Extension.ToLower();
                // The extension is lowercased first, so ".PNG" passes. This check matters because
                // the "所有文件" filter lets any file be chosen in the dialog.
                if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".webp")
                {
                    MessageBox.Show("仅支持 JPG、PNG、WEBP 格式的图片", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 预览头像；无法解码的文件不保存路径
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // With OnLoad, the image is read into memory when EndInit runs, so the local
                    // file is not held open after the preview.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                    bitmap.EndInit();

                    AvatarImage.Source = bitmap;

                    // 保存选择的头像路径
                    _selectedAvatarPath = filePath;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"无法读取该图片：{ex.Message}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // 验证昵称
            var nickName = NickNameTextBox.Text.Trim();
            // Trim turns an all-space nickname into an empty string, which fails this check.
            if (string.IsNullOrWhiteSpace(nickName))
            {
                MessageBox.Show("请输入昵称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                NickNameTextBox.Focus();
                return;
            }

            // 是否选择了新头像
            if (!string.IsNullOrEmpty(_selectedAvatarPath))
            {
                // Both branches make the same call. Whether to upload is decided inside the method
                // by checking _selectedAvatarPath again.
                await UploadAvatarAndSaveUserInfo(nickName);
            }
            else
            {
                // 直接保存，不上传头像
                await UploadAvatarAndSaveUserInfo(nickName);
            }
        }

        /// <summary>
        /// 上传头像并保存用户信息
        /// </summary>
        private async Task UploadAvatarAndSaveUserInfo(string nickName)
        {
            try
            {
                IsEnabled = false;

                // 获取 Token
                var accessToken = ServiceLocator.TokenStorage.GetToken();
                // Logs only whether a token was found, never the token itself.
                System.Diagnostics.Debug.WriteLine($"UploadAvatarAndSaveUserInfo 获取的 token: {(string.IsNullOrEmpty(accessToken) ? "空" : "已获取")}");

                if (string.IsNullOrEmpty(accessToken))
                {
                    MessageBox.Show("未登录，请重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                    return;
                }

                // 上传头像（如果选择了新头像）
                if (!string.IsNullOrEmpty(_selectedAvatarPath))
                {
                    // On success, the returned OriginUrl and ThumbUrl replace the stored avatar
                    // URLs that go into the update request.
                    var (uploadSuccess, uploadMsg, uploadData) = await _httpService.UploadImageAsync(
                        _selectedAvatarPath,
                        accessToken,
                        isPermanent: true,
                        withThumb: true
                    );

                    // Returns before the profile update, so nothing is saved. _selectedAvatarPath
                    // stays set, so the next save retries the upload.
                    if (!uploadSuccess || uploadData == null)
                    {
                        IsEnabled = true;
                        MessageBox.Show($"上传头像失败：{uploadMsg}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    _uploadedAvatarUrl = uploadData.OriginUrl;  // 使用原始图片 URL
                    _uploadedAvatarThumbUrl = uploadData.ThumbUrl;
                }

                // 创建用户信息对象
                var userInfo = _userInfo ?? new UserInfo();
                // When a profile was loaded, userInfo is the same object as _userInfo. These edits
                // therefore remain on it even if the update below fails.
                userInfo.NickName = nickName;
                // Male checked maps to 0. Female checked, or neither checked, maps to 1.
                userInfo.Sex = MaleRadio.IsChecked == true ? 0 : 1;
                userInfo.Signature = SignatureTextBox.Text.Trim();
                userInfo.HeadImage = _uploadedAvatarUrl;        // 原始头像URL
                userInfo.HeadImageThumb = _uploadedAvatarThumbUrl;  // 缩略头像URL

                // 调用保存 API
                var (success, msg, _) = await _httpService.UpdateUserInfoAsync(userInfo, accessToken);

                // Re-enabled before the result is handled, so a failed save leaves the form
                // editable.
                IsEnabled = true;

                if (success)
                {
                    _userInfo = userInfo;

                    MessageBox.Show("保存成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);

                    // 通知主窗口刷新用户信息
                    if (Application.Current.MainWindow is MainWindow mainWindow)
                    {
                        // ReloadUser is async void, so this window closes without waiting for
                        // MainWindow to fetch the refreshed profile.
                        mainWindow.ReloadUser();
                    }

                    Close();
                }
                else
                {
                    MessageBox.Show($"保存失败：{msg}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // The exception path restores IsEnabled itself, since the reset after the awaited
                // calls is skipped when one of them throws.
                IsEnabled = true;
                System.Diagnostics.Debug.WriteLine($"保存异常: {ex}");
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing discards the form and any chosen image. No request is sent.
            Close();
        }
    }
}
