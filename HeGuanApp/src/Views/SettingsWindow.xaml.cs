/*
 * Settings window whose two menu buttons each open a modal dialog owned by this window, one for
 * personal info and one for changing the password. The personal-info dialog opens as soon as the
 * window loads. UpdateMenuButtonStyle highlights the chosen button and resets the other.
 */
using System.Windows;
using System.Windows.Controls;
using HeGuanApp.Views;

namespace HeGuanApp.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            Loaded += SettingsWindow_Loaded;
        }

        /// <summary>
        /// Opening from Loaded means the window is already shown when it becomes the dialog's
        /// Owner.
        /// </summary>
        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 加载页面时显示个人信息
            ShowPersonalInfo();
        }

        private void PersonalInfo_Click(object sender, RoutedEventArgs e)
        {
            ShowPersonalInfo();
        }

        private void ModifyPassword_Click(object sender, RoutedEventArgs e)
        {
            ShowModifyPassword();
        }

        private void ShowPersonalInfo()
        {
            // ShowDialog blocks until the dialog closes, and the highlight stays afterwards.
            UpdateMenuButtonStyle(PersonalInfoButton, ModifyPasswordButton);
            
            var window = new PersonalInfoWindow
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void ShowModifyPassword()
        {
            UpdateMenuButtonStyle(ModifyPasswordButton, PersonalInfoButton);
            
            var window = new ModifyPasswordWindow
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Local Background, Foreground and FontWeight values take precedence over style setters,
        /// so style triggers for these properties no longer apply to either button.
        /// </summary>
        private void UpdateMenuButtonStyle(Button activeButton, Button inactiveButton)
        {
            // 激活按钮样式
            activeButton.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(52, 152, 219));
            activeButton.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Colors.White);
            activeButton.FontWeight = FontWeights.SemiBold;

            // 非激活按钮样式
            inactiveButton.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 255, 255));
            inactiveButton.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(44, 62, 80));
            inactiveButton.FontWeight = FontWeights.Normal;
        }
    }
}
