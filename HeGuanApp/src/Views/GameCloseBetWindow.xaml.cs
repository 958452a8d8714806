/*
 * Dialog for picking a countdown from six fixed values. It preselects the value the game state
 * last used when that value is in the list, and 30 otherwise. After the window closes the caller
 * reads Confirmed and CountdownSeconds; cancelling leaves Confirmed false and CountdownSeconds at
 * 0.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using HeGuanApp.Services;

namespace HeGuanApp.Views
{
    /// <summary>
    /// 全员封盘窗口：选择倒计时秒数后发送封盘指令
    /// </summary>
    public partial class GameCloseBetWindow : Window
    {
        /// <summary>
        /// 用户确认的倒计时秒数（10/15/20/30/45/60）
        /// </summary>
        public int CountdownSeconds { get; private set; }

        /// <summary>
        /// 是否已确认（区分取消和确认）
        /// </summary>
        public bool Confirmed { get; private set; }

        public GameCloseBetWindow()
        {
            InitializeComponent();
            int lastSeconds = ServiceLocator.GameState.GetLastCountdownSeconds();
            var items = new List<ComboItem>
            {
                new() { Value = 10, Text = "10 秒" },
                new() { Value = 15, Text = "15 秒" },
                new() { Value = 20, Text = "20 秒" },
                new() { Value = 30, Text = "30 秒" },
                new() { Value = 45, Text = "45 秒" },
                new() { Value = 60, Text = "60 秒" }
            };
            CountdownCombo.ItemsSource = items;
            // A remembered value outside the list, for example 25, falls back to 30.
            CountdownCombo.SelectedValue = items.Exists(i => i.Value == lastSeconds) ? lastSeconds : 30;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected this uses 30; the cast expects SelectedValue to hold an int.
            CountdownSeconds = (int)(CountdownCombo.SelectedValue ?? 30);
            Confirmed = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private class ComboItem
        {
            public int Value { get; set; }
            public string Text { get; set; } = "";
        }
    }
}
