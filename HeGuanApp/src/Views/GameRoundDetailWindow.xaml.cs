/*
 * Window showing one round's summary and each user's bets for a group. LoadAsync fetches the round
 * detail using the stored token and the robot filter, writes a header line, and keeps the raw user
 * stats in _allUsers. BindUsers projects those stats into rows for the user grid and selects the
 * first row. That selection drives UserGrid_OnSelectionChanged, which fills the bet grid from the
 * matching user's Bets. Data is reloaded when the window loads and whenever the filter changes
 * afterwards.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using HeGuanApp.Services;

namespace HeGuanApp.Views
{
    /// <summary>
    /// 局详情窗口：本局后台（人数/机人汇总、每个用户下注详情）
    /// </summary>
    public partial class GameRoundDetailWindow : Window
    {
        private readonly long _groupId;
        private readonly long _roundId;
        private readonly HttpService _http = ServiceLocator.HttpService;
        /// <summary>
        /// Both collections are bound once in the constructor, then cleared and refilled in place
        /// so the grids keep the same source.
        /// </summary>
        private readonly ObservableCollection<UserDetailRow> _users = new();
        private readonly ObservableCollection<BetDetailRow> _bets = new();
        /// <summary>
        /// Raw stats are kept so the selected row's bets can be looked up by UserId; they are
        /// replaced on each successful load and cleared on failure.
        /// </summary>
        private List<UserRoundStatVo> _allUsers = new();

        private sealed class UserDetailRow
        {
            public long UserId { get; set; }
            public string UserNickName { get; set; } = "";
            public string UserTypeLabel { get; set; } = "";
            public long BetCount { get; set; }
            public decimal TotalBetAmount { get; set; }
            public decimal TotalNetProfit { get; set; }
        }

        private sealed class BetDetailRow
        {
            public string BetType { get; set; } = "";
            public decimal Amount { get; set; }
            public decimal? NetProfit { get; set; }
            public string ResultDesc { get; set; } = "";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="groupId">群ID</param>
        /// <param name="roundId">局ID</param>
        /// <param name="excludeRobotsDefault">是否排除机器人</param>
        public GameRoundDetailWindow(long groupId, long roundId, bool excludeRobotsDefault)
        {
            _groupId = groupId;
            _roundId = roundId;
            InitializeComponent();
            ExcludeRobotsCheck.IsChecked = excludeRobotsDefault;
            UserGrid.ItemsSource = _users;
            BetGrid.ItemsSource = _bets;
        }

        private async void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async void Filter_OnChanged(object sender, RoutedEventArgs e)
        {
            // Before the window is loaded this returns without a request; the first load comes
            // from Window_OnLoaded.
            if (!IsLoaded) return;
            await LoadAsync();
        }

        /// <summary>
        /// 加载局详情数据（调用后端接口并填充列表）
        /// </summary>
        private async Task LoadAsync()
        {
            string token = ServiceLocator.TokenStorage.GetToken() ?? "";
            // A missing token becomes "" and stops before any request, leaving the lists as they
            // were.
            if (string.IsNullOrEmpty(token))
            {
                HeaderText.Text = "未登录";
                return;
            }
            bool excludeRobots = ExcludeRobotsCheck.IsChecked ?? false;
            // The filter is sent with the request and also applied locally in BindUsers.
            var (ok, msg, detail) = await _http.GetRoundDetailAsync(_groupId, _roundId, token, excludeRobots);
            if (!ok || detail == null)
            {
                // On failure all three collections are cleared, so no rows from an earlier load
                // remain next to the error text.
                HeaderText.Text = msg ?? "加载失败";
                _users.Clear();
                _bets.Clear();
                _allUsers.Clear();
                return;
            }

            HeaderText.Text = $"靴{detail.ShoeNumber}铺{detail.RoundNumber} {detail.ResultLabel} | 总投注 {detail.TotalBetAmount} | 净输赢 {detail.TotalNetProfit} | 平台 {detail.HouseProfit}";
            _allUsers = detail.UserStats ?? new List<UserRoundStatVo>();
            BindUsers(excludeRobots);
        }

        /// <summary>
        /// 根据是否排除机器人重新绑定用户列表
        /// </summary>
        private void BindUsers(bool excludeRobots)
        {
            _users.Clear();
            _bets.Clear();

            foreach (var u in _allUsers)
            {
                // A null IsRobot counts as not a robot, so such users are always listed.
                if (excludeRobots && (u.IsRobot ?? false)) continue;
                _users.Add(new UserDetailRow
                {
                    UserId = u.UserId ?? 0,
                    UserNickName = u.UserNickName ?? u.UserId?.ToString() ?? "-",
                    UserTypeLabel = u.UserTypeLabel ?? ((u.IsRobot ?? false) ? "机器人" : "客户"),
                    BetCount = u.BetCount ?? 0,
                    TotalBetAmount = u.TotalBetAmount ?? 0,
                    TotalNetProfit = u.TotalNetProfit ?? 0
                });
            }

            // Selecting the first row fills the bet grid through the selection handler; with no
            // users the bet grid stays empty.
            if (_users.Count > 0) UserGrid.SelectedIndex = 0;
        }

        private void UserGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UserGrid.SelectedItem is not UserDetailRow row)
            {
                _bets.Clear();
                return;
            }

            // Matches on the nullable id, so a row whose id was null (shown as 0) finds no stats
            // and shows no bets; with duplicate ids the first entry wins.
            var u = _allUsers.FirstOrDefault(x => x.UserId == row.UserId);
            _bets.Clear();
            if (u?.Bets == null) return;
            foreach (var b in u.Bets)
            {
                _bets.Add(new BetDetailRow
                {
                    BetType = b.BetType ?? "",
                    Amount = b.Amount ?? 0,
                    NetProfit = b.NetProfit,
                    ResultDesc = b.ResultDesc ?? ""
                });
            }
        }
    }
}
