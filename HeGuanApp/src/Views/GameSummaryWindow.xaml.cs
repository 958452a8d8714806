/*
 * Shows betting statistics for one group in two panels, both loaded from HttpService with the
 * stored token. The round panel shows one round: the preferred round if one was given, otherwise
 * the latest settled round. It lists per-user totals and, for the selected user, that user's bets.
 * The overall panel shows group totals and a list of settled rounds, and each list row can open
 * GameRoundDetailWindow modally. Each panel has its own robot-exclusion checkbox and reloads on
 * its own when that checkbox changes. Loading a round stores the raw user stats in _allRoundUsers,
 * and both grids are rebuilt from that list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HeGuanApp.Services;

namespace HeGuanApp.Views;

public partial class GameSummaryWindow : Window
{
    private readonly long _groupId;
    /// <summary>
    /// A null, zero or negative value means "show the latest settled round" (see the `is &gt; 0`
    /// test in LoadRoundDetailAsync).
    /// </summary>
    private readonly long? _preferredRoundId;
    private readonly HttpService _http = ServiceLocator.HttpService;

    /// <summary>
    /// The grids are bound to these collections once, in the constructor. Reloads clear and refill
    /// them in place, so the bindings stay attached.
    /// </summary>
    private readonly ObservableCollection<RoundUserRow> _roundUsers = new();
    private readonly ObservableCollection<RoundBetRow>  _roundBets  = new();
    private readonly ObservableCollection<RoundListRow> _roundList  = new();

    /// <summary>
    /// Holds the loaded round's full user stats, bets included. The user grid shows a projection of
    /// this list, and a selection looks up its bets here by UserId.
    /// </summary>
    private System.Collections.Generic.List<UserRoundStatVo> _allRoundUsers = new();

    public GameSummaryWindow(long groupId, long? preferredRoundId = null)
    {
        _groupId          = groupId;
        _preferredRoundId = preferredRoundId;
        InitializeComponent();
        RoundUserGrid.ItemsSource = _roundUsers;
        RoundBetGrid.ItemsSource  = _roundBets;
        RoundListGrid.ItemsSource = _roundList;
    }

    // ---- 事件 ----

    private async void Window_OnLoaded(object sender, RoutedEventArgs e) => await ReloadAllAsync();

    private async void RefreshButton_OnClick(object sender, RoutedEventArgs e) => await ReloadAllAsync();

    private async void RoundFilter_OnChanged(object sender, RoutedEventArgs e)
    {
        // Filter changes raised before the window has loaded are skipped, so the first query comes
        // only from Window_OnLoaded.
        if (!IsLoaded) return;
        await LoadRoundDetailAsync();
    }

    private async void OverallFilter_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        await LoadOverallAsync();
    }

    // ---- 数据加载 ----

    private async System.Threading.Tasks.Task ReloadAllAsync()
    {
        // The loads are awaited one after the other, so the round panel fills before the overall
        // panel starts its requests.
        await LoadRoundDetailAsync();
        await LoadOverallAsync();
    }

    private async System.Threading.Tasks.Task LoadRoundDetailAsync()
    {
        var token = ServiceLocator.TokenStorage.GetToken();
        if (string.IsNullOrEmpty(token)) { RoundSummaryText.Text = "未登录"; return; }
        bool excludeRobots = RoundExcludeRobotsCheck.IsChecked == true;

        // 有 preferredRoundId 时查该铺；没有时展示最新一个已结算的铺
        GameRoundDetailVo? detail;
        // The `is > 0` pattern is false for null as well as for 0 and negative ids, so all of
        // those take the latest-round branch.
        if (_preferredRoundId is > 0)
        {
            var (ok, roundMsg, roundDetail) = await _http.GetRoundDetailAsync(_groupId, _preferredRoundId.Value, token, excludeRobots);
            // On failure the server message is shown, or a default if there is none. The panel is
            // cleared so rows from an earlier round do not stay on screen under the error.
            if (!ok || roundDetail == null) { RoundSummaryText.Text = roundMsg ?? "暂无本局数据"; ClearRoundUserPanel(); return; }
            detail = roundDetail;
        }
        else
        {
            var (ok, latestMsg, latestDetail) = await _http.GetLatestRoundDetailAsync(_groupId, token, excludeRobots);
            if (!ok || latestDetail == null) { RoundSummaryText.Text = latestMsg ?? "暂无本局数据"; ClearRoundUserPanel(); return; }
            detail = latestDetail;
        }

        RoundSummaryText.Text =
            $"靴{detail.ShoeNumber}铺{detail.RoundNumber} {detail.ResultLabel}\n" +
            $"总投注 {detail.TotalBetAmount} | 玩家净输赢 {detail.TotalNetProfit} | 平台盈亏 {detail.HouseProfit} | 参与 {detail.UserCount} 人";

        // Null user stats become an empty list, so the grid simply shows no rows.
        _allRoundUsers = detail.UserStats ?? new();
        BindRoundUsers(excludeRobots);
    }

    private void BindRoundUsers(bool excludeRobots)
    {
        _roundUsers.Clear();
        _roundBets.Clear();
        RoundBetHeaderText.Text = "注单明细（请选择左侧用户）";
        foreach (var u in _allRoundUsers)
        {
            // Robots are filtered out locally even though the flag was also sent to the server. A
            // null IsRobot counts as a customer.
            if (excludeRobots && (u.IsRobot == true)) continue;
            // Nulls are flattened for the grid. The type label falls back to a text based on
            // IsRobot, and the nickname falls back to the user id text, then to "-".
            _roundUsers.Add(new RoundUserRow
            {
                UserId          = u.UserId ?? 0,
                UserTypeLabel   = u.UserTypeLabel ?? ((u.IsRobot == true) ? "机器人" : "客户"),
                UserNickName    = u.UserNickName ?? u.UserId?.ToString() ?? "-",
                BetCount        = u.BetCount ?? 0,
                TotalBetAmount  = u.TotalBetAmount ?? 0,
                TotalNetProfit  = u.TotalNetProfit ?? 0
            });
        }
        // Selecting the first row raises RoundUserGrid_OnSelectionChanged, which fills the bet
        // grid. With no users, the bet grid stays empty under the prompt header.
        if (_roundUsers.Count > 0)
            RoundUserGrid.SelectedIndex = 0;
    }

    private void ClearRoundUserPanel()
    {
        _allRoundUsers.Clear();
        _roundUsers.Clear();
        _roundBets.Clear();
        RoundBetHeaderText.Text = "注单明细（请选择左侧用户）";
    }

    private void RoundUserGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selection also clears when _roundUsers is cleared during a reload, and this branch
        // then resets the bet panel.
        if (RoundUserGrid.SelectedItem is not RoundUserRow row)
        {
            _roundBets.Clear();
            RoundBetHeaderText.Text = "注单明细（请选择左侧用户）";
            return;
        }

        // Duplicate user ids resolve to the first match. A row built from a null UserId (shown as
        // 0) matches no stat, because a null long? never equals 0, so it shows "无注单".
        var userStat = _allRoundUsers.FirstOrDefault(u => u.UserId == row.UserId);
        _roundBets.Clear();
        if (userStat?.Bets == null || userStat.Bets.Count == 0)
        {
            RoundBetHeaderText.Text = $"{row.UserNickName} — 无注单";
            return;
        }

        RoundBetHeaderText.Text = $"{row.UserNickName} — 注单明细";
        foreach (var b in userStat.Bets)
        {
            _roundBets.Add(new RoundBetRow
            {
                BetType    = b.BetType ?? "",
                Amount     = b.Amount ?? 0,
                NetProfit  = b.NetProfit,
                ResultDesc = b.ResultDesc ?? ""
            });
        }
    }

    private async System.Threading.Tasks.Task LoadOverallAsync()
    {
        var token = ServiceLocator.TokenStorage.GetToken();
        if (string.IsNullOrEmpty(token)) { OverallSummaryText.Text = "未登录"; return; }
        bool excludeRobots = OverallExcludeRobotsCheck.IsChecked == true;

        // Stats and the round list are fetched separately. A stats failure only changes the
        // summary text, and the list still loads.
        var (statsOk, statsMsg, stats) = await _http.GetGroupBetStatsAsync(_groupId, token, excludeRobots);
        if (statsOk && stats != null)
            OverallSummaryText.Text =
                $"已结算 {stats.SettledRoundCount ?? 0} 局 | 总投注 {stats.TotalBetAmount} | 玩家净输赢 {stats.TotalNetProfit} | 平台盈亏 {stats.HouseProfit}";
        else
            OverallSummaryText.Text = statsMsg ?? "暂无整体统计数据";

        var (ok, msg, data) = await _http.GetSettledRoundsAsync(_groupId, token, excludeRobots, 1, 50);
        // The list is cleared before the result is checked, so a failed reload leaves it empty
        // rather than stale.
        _roundList.Clear();
        if (!ok || data?.Records == null)
        {
            // The list's error message replaces the summary only when the stats call also failed,
            // so a good stats line is kept.
            if (!statsOk) OverallSummaryText.Text = msg ?? OverallSummaryText.Text;
            return;
        }

        foreach (var r in data.Records)
            _roundList.Add(new RoundListRow
            {
                RoundId         = r.RoundId ?? 0,
                ShoeRound       = $"{r.ShoeNumber}/{r.RoundNumber}",
                ResultLabel     = r.ResultLabel ?? "",
                TotalBetAmount  = r.TotalBetAmount ?? 0,
                TotalNetProfit  = r.TotalNetProfit ?? 0,
                UserCount       = r.UserCount ?? 0
            });
    }

    private void RoundDetailButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The Tag must be a boxed long greater than 0. An int Tag, a missing Tag or a non-positive
        // id fails the pattern and the click does nothing.
        if (sender is not Button button || button.Tag is not long roundId || roundId <= 0) return;
        // The detail window uses the overall panel's robot setting, not the round panel's.
        bool excludeRobots = OverallExcludeRobotsCheck.IsChecked == true;
        var window = new GameRoundDetailWindow(_groupId, roundId, excludeRobots)
        {
            Owner = this
        };
        // ShowDialog blocks here until the detail window closes.
        window.ShowDialog();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();

    // ---- 内部 VO ----

    private sealed class RoundUserRow
    {
        public long    UserId         { get; set; }
        public string  UserTypeLabel  { get; set; } = "";
        public string  UserNickName   { get; set; } = "";
        public long    BetCount       { get; set; }
        public decimal TotalBetAmount { get; set; }
        public decimal TotalNetProfit { get; set; }
    }

    private sealed class RoundBetRow
    {
        public string   BetType    { get; set; } = "";
        public decimal  Amount     { get; set; }
        public decimal? NetProfit  { get; set; }
        public string   ResultDesc { get; set; } = "";
    }

    private sealed class RoundListRow
    {
        public long    RoundId        { get; set; }
        public string  ShoeRound      { get; set; } = "";
        public string  ResultLabel    { get; set; } = "";
        public decimal TotalBetAmount { get; set; }
        public decimal TotalNetProfit { get; set; }
        public int     UserCount      { get; set; }
    }
}
