/*
 * Shows betting statistics for a group id typed by the user. The load button validates the id and
 * login token, fetches the group summary and per-user stats, then fetches settled rounds. Each
 * result is mapped into private row classes shown in two grids through observable collections that
 * are cleared and refilled. Two other buttons open modal windows for the group summary and for one
 * round's detail. The robot-exclusion checkbox is read anew for every request, so a change applies
 * to the next load.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using HeGuanApp.Services;

namespace HeGuanApp.Views.Pages
{
    public partial class StatisticsPage : UserControl
    {
        private readonly HttpService _http = ServiceLocator.HttpService;
        /// <summary>
        /// Both collections are bound once in the constructor, so a refresh must use Clear and Add
        /// rather than replacing the instances.
        /// </summary>
        private readonly ObservableCollection<UserBetStatRow> _userStats = new ObservableCollection<UserBetStatRow>();
        private readonly ObservableCollection<RoundListRow> _roundList = new ObservableCollection<RoundListRow>();

        public StatisticsPage()
        {
            InitializeComponent();
            UserStatsGrid.ItemsSource = _userStats;
            RoundListGrid.ItemsSource = _roundList;
        }

        private void StatisticsPage_OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private bool TryGetGroupId(out long groupId)
        {
            groupId = 0;
            // The text is trimmed before parsing. Empty input, "abc", "0" and "-5" all show the
            // message. After a failure, groupId may hold 0 or the parsed non-positive value, so
            // callers must return on false.
            if (!long.TryParse(GroupIdBox.Text?.Trim(), out groupId) || groupId <= 0)
            {
                MessageBox.Show("请输入有效的群ID");
                return false;
            }

            return true;
        }

        /// <summary>是否剔除机器人（默认勾选=只看真人）</summary>
        private bool ExcludeRobots => ExcludeRobotsCheck.IsChecked == true;

        private async void LoadStatsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetGroupId(out var gid))
                return;

            var token = ServiceLocator.TokenStorage.GetToken();
            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("未登录");
                return;
            }

            var (ok, msg, data) = await _http.GetGroupBetStatsAsync(gid, token, ExcludeRobots);
            if (!ok || data == null)
            {
                MessageBox.Show(msg ?? "加载失败");
                return;
            }

            SummaryText.Text =
                $"已结算 {data.SettledRoundCount ?? 0} 局 | 总投注 {data.TotalBetAmount} | 玩家净输赢 {data.TotalNetProfit} | 平台盈亏 {data.HouseProfit}";

            _userStats.Clear();
            foreach (var u in data.UserStats ?? new System.Collections.Generic.List<UserBetStatVo>())
            {
                // Missing fields get fallbacks. A null label is derived from IsRobot, a null
                // nickname falls back to the user id and then "-", and null numbers become 0.
                _userStats.Add(new UserBetStatRow
                {
                    UserTypeLabel = u.UserTypeLabel ?? (u.IsRobot == true ? "机器人" : "客户"),
                    UserNickName = u.UserNickName ?? (u.UserId?.ToString() ?? "-"),
                    BetCount = u.BetCount ?? 0,
                    TotalBetAmount = u.TotalBetAmount ?? 0,
                    TotalNetProfit = u.TotalNetProfit ?? 0
                });
            }

            var (roundOk, roundMsg, rounds) = await _http.GetSettledRoundsAsync(gid, token, ExcludeRobots, 1, 50);
            // The round list is cleared before its result is checked. A failed request therefore
            // leaves it empty while the user table already shows new rows. A message box appears
            // only when the service returned text.
            _roundList.Clear();
            if (!roundOk || rounds?.Records == null)
            {
                if (!string.IsNullOrEmpty(roundMsg))
                    MessageBox.Show(roundMsg, "局列表加载失败");
                return;
            }

            foreach (var r in rounds.Records)
            {
                // ShoeRound joins shoe and round, so shoe 3, round 12 gives "3/12". A null part
                // renders as empty, giving "/12".
                _roundList.Add(new RoundListRow
                {
                    RoundId = r.RoundId ?? 0,
                    ShoeRound = $"{r.ShoeNumber}/{r.RoundNumber}",
                    ResultLabel = r.ResultLabel ?? "",
                    TotalBetAmount = r.TotalBetAmount ?? 0,
                    TotalNetProfit = r.TotalNetProfit ?? 0
                });
            }
        }

        private void OpenSummaryButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetGroupId(out var gid))
                return;

            // Owner keeps the dialog tied to this page's window, and ShowDialog blocks until the
            // dialog is closed.
            var wnd = new GameSummaryWindow(gid) { Owner = Window.GetWindow(this) };
            wnd.ShowDialog();
        }

        private void RoundDetailButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetGroupId(out var gid))
                return;

            // The button's Tag must hold a boxed long. A Tag of any other type, including a boxed
            // int, or a non-positive id opens nothing.
            if (sender is Button btn && btn.Tag is long rid && rid > 0)
            {
                var wnd = new GameRoundDetailWindow(gid, rid, ExcludeRobots) { Owner = Window.GetWindow(this) };
                wnd.ShowDialog();
            }
        }

        /// <summary>
        /// Grid row models with non-null string defaults, so bound text columns never receive null.
        /// </summary>
        private sealed class UserBetStatRow
        {
            public string UserTypeLabel { get; set; } = "";
            public string UserNickName { get; set; } = "";
            public long BetCount { get; set; }
            public decimal TotalBetAmount { get; set; }
            public decimal TotalNetProfit { get; set; }
        }

        private sealed class RoundListRow
        {
            public long RoundId { get; set; }
            public string ShoeRound { get; set; } = "";
            public string ResultLabel { get; set; } = "";
            public decimal TotalBetAmount { get; set; }
            public decimal TotalNetProfit { get; set; }
        }
    }
}
