/*
 * Shows the signed-in user's groups in a grid and gives each group that can be opened a chat tab
 * with messages, emoji, quotes, recalls and a three-step baccarat round flow. LoadGroupsAsync
 * fetches the group list and the user's info, then rebuilds the grid rows (GroupRowViewModel) and
 * ChatTabs together. Selecting a tab loads its history once, while messages pushed over the IM
 * websocket arrive only while the page is loaded, and ShowMessage merges both by message id.
 * GameButton moves each tab through StartRound, CloseBetting and RevealCards, with _busyTabs
 * blocking a second click while a step runs, and a one-second timer refreshes close-bet
 * countdowns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using HeGuanApp.Services;
using HeGuanApp.Views.Controls;

namespace HeGuanApp.Views.Pages;

/// <summary>
/// Turns one GroupVo into the display labels and action flags of a grid row; every value is fixed
/// at construction.
/// </summary>
public sealed class GroupRowViewModel
{
    public GroupRowViewModel(GroupVo g, long? currentUserId = null)
    {
        Id = g.Id;
        Name = string.IsNullOrWhiteSpace(g.Name) ? "(未命名)" : g.Name;
        // The owner falls back from owner name to nickname, then to user name, then to the owner
        // id as text, and finally to "-".
        OwnerDisplay = g.OwnerName
            ?? g.NickName
            ?? g.OwnerUserName
            ?? (g.OwnerId.HasValue ? g.OwnerId.Value.ToString() : "-");
        OwnerId = g.OwnerId;
        KefuIs = g.KefuIs;
        VideoUrl = g.VideoUrl;
        GroupTypeLabel = g.KefuIs == 1 ? "客户群" : "普通群";
        MemberStateLabel = g.Quit == true ? "已退出" : "在群中";
        IsPaused = g.IsPaused == true;
        CountdownEndTime = g.CountdownEndTime;
        // A null Quit, Dissolve or IsBanned counts as not set, so a group with none of them set
        // can be opened.
        CanOpenChat = g.Quit != true && g.Dissolve != true && g.IsBanned != true;
        // With no current user id, isOwner is false, so the row offers neither pause nor resume.
        var isOwner = currentUserId.HasValue && g.OwnerId == currentUserId.Value;
        CanPause = !IsPaused && CanOpenChat && isOwner;
        CanResume = IsPaused && isOwner;

        // The first matching state wins: a group that is both dissolved and paused shows 已解散.
        if (g.Dissolve == true)
        {
            GroupStateLabel = "已解散";
        }
        else if (g.IsBanned == true)
        {
            GroupStateLabel = "已封禁";
        }
        else if (g.IsPaused == true)
        {
            GroupStateLabel = "已暂停";
        }
        else
        {
            GroupStateLabel = "正常";
        }
    }

    /// <summary>是否可打开群聊（未退群、未解散、未封群）。</summary>
    public bool CanOpenChat { get; }
    public bool IsPaused { get; }
    public bool CanPause { get; }
    public bool CanResume { get; }
    public DateTime? CountdownEndTime { get; }

    public long? Id { get; }
    public long? OwnerId { get; }
    public int? KefuIs { get; }
    public string? VideoUrl { get; }
    public string Name { get; }
    public string OwnerDisplay { get; }
    public string GroupTypeLabel { get; }
    public string MemberStateLabel { get; }
    public string GroupStateLabel { get; }
}

public partial class CustomersGroupPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Bound through DataContext = this and rebuilt from the grid rows on every load.
    /// </summary>
    public ObservableCollection<GroupChatTabItemVm> ChatTabs { get; } = new();

    private readonly ObservableCollection<GroupRowViewModel> _rows = new();
    private readonly HttpService _http = ServiceLocator.HttpService;
    /// <summary>
    /// Set during each load and passed to row and message view models; null when user info cannot
    /// be read.
    /// </summary>
    private long? _myUserId;

    public CustomersGroupPage()
    {
        // Set before InitializeComponent so bindings declared in XAML resolve against the page
        // from the start.
        DataContext = this;
        InitializeComponent();
        GroupsGrid.ItemsSource = _rows;
        _countdownTimer.Tick += CountdownTimer_OnTick;
        // Loaded can fire again when the page re-enters the tree, so removing the handler first
        // keeps a single subscription.
        Loaded += (_, _) =>
        {
            ServiceLocator.ImWebSocket.GroupMessageReceived -= OnGroupMessageReceived;
            ServiceLocator.ImWebSocket.GroupMessageReceived += OnGroupMessageReceived;
            _countdownTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            ServiceLocator.ImWebSocket.GroupMessageReceived -= OnGroupMessageReceived;
            _countdownTimer.Stop();
        };
    }

    private async void CustomersGroupPage_OnLoaded(object sender, RoutedEventArgs e) =>
        await LoadGroupsAsync();

    private async void RefreshButton_OnClick(object sender, RoutedEventArgs e) =>
        await LoadGroupsAsync();

    /// <summary>
    /// Disables Refresh while running and re-enables it in finally, even when a call throws. A
    /// missing token or a failed list call clears both rows and tabs.
    /// </summary>
    private async Task LoadGroupsAsync()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        ErrorText.Text = "";
        StatusText.Text = "加载中…";
        RefreshButton.IsEnabled = false;
        try
        {
            var token = ServiceLocator.TokenStorage.GetToken();
            if (string.IsNullOrEmpty(token))
            {
                StatusText.Text = "";
                ErrorText.Text = "未登录，无法加载群列表。";
                ErrorText.Visibility = Visibility.Visible;
                _rows.Clear();
                ChatTabs.Clear();
                return;
            }

            var (success, msg, data) = await _http.GetGroupListAsync(token);
            if (!success)
            {
                StatusText.Text = "";
                ErrorText.Text = string.IsNullOrWhiteSpace(msg) ? "加载失败" : msg;
                ErrorText.Visibility = Visibility.Visible;
                _rows.Clear();
                ChatTabs.Clear();
                return;
            }

            // A failed user-info call does not stop the load, but it leaves _myUserId null, so no
            // row offers pause or resume.
            _myUserId = null;
            var (uok, _, user) = await _http.GetUserInfoAsync(token);
            if (uok && user?.Id is long id && id > 0)
            {
                _myUserId = user.Id;
            }

            _rows.Clear();
            ChatTabs.Clear();
            // Groups the user has quit are dropped. Sorting descending on the bool puts customer
            // groups (KefuIs 1) first, and each block is ordered by name.
            var list = (data ?? new List<GroupVo>()).Where(x => x.Quit != true).ToList();
            foreach (var g in list.OrderByDescending(x => x.KefuIs == 1).ThenBy(x => x.Name ?? ""))
                _rows.Add(new GroupRowViewModel(g, _myUserId));

            // The tabs are new objects that are not in _openedTabs, so after a reload, history
            // loads again when a tab is first selected.
            foreach (var row in _rows.Where(r => r.CanOpenChat))
            {
                if (row.Id is not { } gid)
                    continue;
                ChatTabs.Add(new GroupChatTabItemVm
                {
                    GroupId = gid,
                    Title = row.Name,
                    CanChat = row.CanOpenChat,
                    IsPaused = row.IsPaused,
                    OwnerId = row.OwnerId,
                    KefuIs = row.KefuIs,
                    VideoUrl = row.VideoUrl,
                });
            }

            StatusText.Text = $"共 {_rows.Count} 个群";
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Pauses without a countdown (null seconds), then reloads the list so the row's flags and
    /// labels reflect the new state.
    /// </summary>
    private async void PauseButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.DataContext is not GroupRowViewModel row || row.Id is not long gid)
            return;
        var token = ServiceLocator.TokenStorage.GetToken();
        var (ok, message) = await _http.PauseGroupAsync(gid, null, token);
        if (!ok)
        {
            MessageBox.Show(message ?? "暂停失败");
            return;
        }

        await LoadGroupsAsync();
    }

    /// <summary>
    /// On success, reloads so the row's pause and resume flags are recomputed.
    /// </summary>
    private async void ResumeButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.DataContext is not GroupRowViewModel row || row.Id is not long gid)
            return;
        var token = ServiceLocator.TokenStorage.GetToken();
        var (ok, message) = await _http.ResumeGroupAsync(gid, token);
        if (!ok)
        {
            MessageBox.Show(message ?? "恢复失败");
            return;
        }

        await LoadGroupsAsync();
    }

    // ---- 群聊标签页：消息、表情、牌局流程 ----

    private readonly DispatcherTimer _countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Tabs whose history has already been requested; Add returning false stops a second load.
    /// </summary>
    private readonly HashSet<GroupChatTabItemVm> _openedTabs = new();
    /// <summary>
    /// Tabs with a game step in progress.
    /// </summary>
    private readonly HashSet<GroupChatTabItemVm> _busyTabs = new();
    /// <summary>The message that the next send of a group quotes, chosen with 引用.</summary>
    private readonly Dictionary<long, GroupChatMessageLineVm> _pendingQuotes = new();

    /// <summary>
    /// Empty string when no token is stored.
    /// </summary>
    private static string Token => ServiceLocator.TokenStorage.GetToken() ?? "";

    /// <summary>表情选择列表：键为 "#名称;"，值为图片地址。</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> EmojiItems { get; } =
        EmojiData.EmoTextList.Select(n => new KeyValuePair<string, string>($"#{n};", EmojiData.TextToUrl(n))).ToList();

    /// <summary>文字正文：其中的 "#名称;" 显示为表情图片。</summary>
    public static readonly DependencyProperty EmojiTextProperty = DependencyProperty.RegisterAttached(
        "EmojiText", typeof(string), typeof(CustomersGroupPage), new PropertyMetadata(null, OnEmojiTextChanged));

    public static string? GetEmojiText(DependencyObject d) => (string?)d.GetValue(EmojiTextProperty);

    public static void SetEmojiText(DependencyObject d, string? value) => d.SetValue(EmojiTextProperty, value);

    /// <summary>
    /// Matches "#", one or more characters that are not "#", ";" or whitespace, then ";". In "hi
    /// #smile; ok" it matches "#smile;".
    /// </summary>
    private static readonly Regex EmojiToken = new(@"#[^#;\s]+;");

    /// <summary>
    /// Rebuilds the block's inlines from the new text. A skipped token leaves last unchanged, so
    /// its text ends up inside the next Run. For "a#x;b" with x known, the result is Run "a", the
    /// image, Run "b".
    /// </summary>
    private static void OnEmojiTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock block) return;
        var text = e.NewValue as string ?? "";
        block.Inlines.Clear();
        var last = 0;
        foreach (Match m in EmojiToken.Matches(text))
        {
            // Unknown names stay as plain text.
            if (EmojiData.TextToImage(m.Value) is not { } emoji) continue;
            block.Inlines.Add(new Run(text[last..m.Index]));
            block.Inlines.Add(emoji.Container);
            last = m.Index + m.Length;
        }
        block.Inlines.Add(new Run(text[last..]));
    }

    /// <summary>
    /// Returns null for a group that has no tab, such as one that cannot be opened.
    /// </summary>
    private GroupChatTabItemVm? TabOf(long? groupId) => ChatTabs.FirstOrDefault(t => t.GroupId == groupId);

    /// <summary>
    /// Shows a message in its tab: a line with the same id is replaced (a recall, or a sent message
    /// whose push and send reply both arrive), else it is inserted at the given place or appended.
    /// </summary>
    private void ShowMessage(GroupChatTabItemVm tab, GroupMessageVo message, int? insertAt = null)
    {
        var line = GroupChatMessageLineVm.From(message, _myUserId);
        // A message with no id never matches, so it is always added as a new line.
        var existing = tab.Messages.FirstOrDefault(l => message.Id != null && l.Raw.Id == message.Id);
        if (existing != null) tab.Messages[tab.Messages.IndexOf(existing)] = line;
        else if (insertAt is int at) tab.Messages.Insert(Math.Min(at, tab.Messages.Count), line);
        else tab.Messages.Add(line);
    }

    /// <summary>
    /// Pushes for groups without a tab are dropped.
    /// </summary>
    private void OnGroupMessageReceived(object? sender, GroupMessageVo message)
    {
        if (TabOf(message.GroupId) is { } tab) ShowMessage(tab, message);
    }

    /// <summary>
    /// Loads history and the roadmap only on the first selection of each tab object.
    /// </summary>
    private async void ChatTabControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes of the message lists inside the tabs bubble up here too.
        if (!ReferenceEquals(e.OriginalSource, ChatTabControl)) return;
        if (ChatTabControl.SelectedItem is not GroupChatTabItemVm tab || !_openedTabs.Add(tab)) return;

        var state = ServiceLocator.GameState;
        // The saved shoe and round are applied only when a shoe number above zero was saved.
        if (state.GetLastShoeNumber() > 0)
        {
            tab.CurrentShoeNumber = state.GetLastShoeNumber();
            tab.CurrentRoundNumber = state.GetLastRoundNumber();
        }

        // Page 1 with 50 messages.
        var (ok, msg, history) = await _http.GetGroupMessageHistoryAsync(tab.GroupId, 1, 50, Token);
        if (!ok)
        {
            MessageBox.Show(msg, "消息加载失败");
        }
        else
        {
            // History goes before any line pushed while it loaded.
            var at = 0;
            // Increasing indexes keep the server's order ahead of pushed lines. An id already
            // shown is replaced in place rather than duplicated.
            foreach (var m in history ?? new List<GroupMessageVo>())
                ShowMessage(tab, m, at++);
            // Messages are marked read only when history loaded.
            await _http.MarkGroupMessagesReadAsync(tab.GroupId, Token);
        }

        // The roadmap loads even when history failed.
        await ReloadRoadmapAsync(tab);
    }

    private async Task ReloadRoadmapAsync(GroupChatTabItemVm tab)
    {
        var (ok, _, input) = await _http.GetRoadmapInputAsync(tab.GroupId, Token);
        if (ok && input != null) tab.Roadmap.Load(input);
    }

    /// <summary>
    /// Only tabs with a set BetCloseUntil tick. RevealCardsAsync clears it, which stops the
    /// updates.
    /// </summary>
    private void CountdownTimer_OnTick(object? sender, EventArgs e)
    {
        foreach (var tab in ChatTabs.Where(t => t.BetCloseUntil != null))
        {
            tab.CountdownTick++;
            // Only the newest close-bet line gets the shoe, round and remaining seconds.
            tab.Messages.LastOrDefault(l => l.IsCloseBetMessage)
                ?.UpdateCloseBetCountdown(tab.CurrentShoeNumber, tab.CurrentRoundNumber, tab.BetCloseRemainingSeconds);
        }
    }

    /// <summary>
    /// Returns whether the send succeeded. The reply is shown at once, and a later push with the
    /// same id replaces that line.
    /// </summary>
    private async Task<bool> SendTextAsync(GroupChatTabItemVm tab, string text, long? quoteMessageId = null)
    {
        var request = new GroupMessageSendRequest { GroupId = tab.GroupId, Type = GroupChatMessageLineVm.MessageTypeText, Content = text, QuoteMessageId = quoteMessageId };
        var (ok, msg, sent) = await _http.SendGroupMessageAsync(request, Token);
        if (!ok)
        {
            MessageBox.Show(msg, "发送失败");
            return false;
        }
        if (sent != null) ShowMessage(tab, sent);
        return true;
    }

    private async void SendButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The button must sit directly in a Panel, and the input is the first TextBox there; First
        // throws if the panel has none.
        if (sender is not Button { DataContext: GroupChatTabItemVm tab, Parent: Panel row }) return;
        var input = row.Children.OfType<TextBox>().First();
        var text = input.Text.Trim();
        if (text.Length == 0) return;

        // quote is null when none was chosen. It is removed only after a successful send, so a
        // failed send keeps it.
        _pendingQuotes.TryGetValue(tab.GroupId, out var quote);
        if (await SendTextAsync(tab, text, quote?.Raw.Id))
        {
            input.Clear();
            _pendingQuotes.Remove(tab.GroupId);
            // Clears the 引用 notice set by QuoteMenuItem_OnClick.
            StatusText.Text = "";
        }
    }

    private void EmojiButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the popup, which is placed against the button.
        if (sender is not Button { Tag: Popup popup } button) return;
        popup.PlacementTarget = button;
        popup.IsOpen = true;
    }

    private void EmojiItem_OnClick(object sender, RoutedEventArgs e)
    {
        // token is a "#name;" key from EmojiItems.
        if (sender is not Button { Tag: string token } button) return;
        // The emoji list lives in a popup whose Tag is the input box.
        DependencyObject? d = button;
        // Steps through logical parents, falling back to visual parents, until a Popup or the root
        // is reached.
        while (d != null && d is not Popup)
            d = (d as FrameworkElement)?.Parent ?? VisualTreeHelper.GetParent(d);
        if (d is not Popup { Tag: TextBox input } popup) return;
        // Inserts the token in place of any selection, then moves the caret past it.
        input.SelectedText = token;
        input.CaretIndex += token.Length;
        popup.IsOpen = false;
        input.Focus();
    }

    private async void RecallMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: GroupChatMessageLineVm line } || line.Raw.Id is not long id) return;
        // On success, the server's copy of the message replaces the line with the same id.
        var (ok, msg, recalled) = await _http.RecallGroupMessageAsync(id, Token);
        if (!ok)
        {
            MessageBox.Show(msg, "撤回失败");
            return;
        }
        if (recalled != null && TabOf(recalled.GroupId) is { } tab) ShowMessage(tab, recalled);
    }

    private void QuoteMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: GroupChatMessageLineVm line } || line.Raw.GroupId is not long gid) return;
        // One pending quote per group; a later choice overwrites the earlier one.
        _pendingQuotes[gid] = line;
        StatusText.Text = $"引用：{line.NickLine}";
    }

    private void Link_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the link with the shell's default handler; Handled stops further navigation
        // handling.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>
    /// 开局 → 封盘 → 开牌（结算）→ 开局。A failed call shows its message and keeps the phase.
    /// </summary>
    private async void GameButton_OnClick(object sender, RoutedEventArgs e)
    {
        // A false Add means a step is already running for this tab, so repeated clicks are ignored
        // until it finishes.
        if (sender is not Button { DataContext: GroupChatTabItemVm tab } || !_busyTabs.Add(tab)) return;
        try
        {
            switch (tab.GamePhase)
            {
                case GamePhase.StartRound:
                    await StartRoundAsync(tab);
                    break;
                case GamePhase.CloseBetting:
                    await CloseBettingAsync(tab);
                    break;
                case GamePhase.RevealCards:
                    await RevealCardsAsync(tab);
                    break;
            }
        }
        finally
        {
            _busyTabs.Remove(tab);
        }
    }

    /// <summary>
    /// Cancelling the dialog or a failed resume keeps the phase. The shoe and round are saved
    /// first, so they persist even when resume fails.
    /// </summary>
    private async Task StartRoundAsync(GroupChatTabItemVm tab)
    {
        var window = new GameStartRoundWindow { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        if (!window.Confirmed) return;

        // The saved values seed tabs opened later, through ChatTabControl_OnSelectionChanged.
        ServiceLocator.GameState.SaveShoeAndRound(window.ShoeNumber, window.RoundNumber);
        tab.CurrentShoeNumber = window.ShoeNumber;
        tab.CurrentRoundNumber = window.RoundNumber;
        if (tab.IsPaused)
        {
            var (ok, msg) = await _http.ResumeGroupAsync(tab.GroupId, Token);
            if (!ok)
            {
                MessageBox.Show(msg, "恢复投注失败");
                return;
            }
            tab.IsPaused = false;
        }
        tab.GamePhase = GamePhase.CloseBetting;
    }

    /// <summary>
    /// Pauses the group with the countdown, for example 30 seconds, and sets BetCloseUntil to now
    /// plus 30 s. The phase advances only if the close-bet message is sent. Otherwise the group
    /// stays paused and the next click repeats the pause.
    /// </summary>
    private async Task CloseBettingAsync(GroupChatTabItemVm tab)
    {
        var window = new GameCloseBetWindow { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        if (!window.Confirmed) return;

        var seconds = window.CountdownSeconds;
        var (ok, msg) = await _http.PauseGroupAsync(tab.GroupId, seconds, Token);
        if (!ok)
        {
            MessageBox.Show(msg, "封盘失败");
            return;
        }
        ServiceLocator.GameState.SaveCountdownSeconds(seconds);
        tab.CountdownSeconds = seconds;
        tab.BetCloseUntil = DateTime.Now.AddSeconds(seconds);
        tab.IsPaused = true;
        if (await SendTextAsync(tab, GameMessageHelper.BuildCloseBetMessageText(tab.CurrentShoeNumber, tab.CurrentRoundNumber, seconds)))
            tab.GamePhase = GamePhase.RevealCards;
    }

    /// <summary>
    /// Settles using the entered cards, then reloads the roadmap so the cumulative counts include
    /// this round.
    /// </summary>
    private async Task RevealCardsAsync(GroupChatTabItemVm tab)
    {
        var window = new GameRevealCardsWindow(tab.CurrentShoeNumber, tab.CurrentRoundNumber) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        if (!window.Confirmed) return;

        var (ok, msg, result) = await ServiceLocator.BaccaratSettlement.SettleAsync(
            tab.GroupId, tab.CurrentShoeNumber, tab.CurrentRoundNumber, window.BankerCards, window.PlayerCards, Token);
        if (!ok)
        {
            MessageBox.Show(msg, "结算失败");
            return;
        }
        // A null result leaves RoundId null and an empty result label.
        tab.LastRoundId = result?.RoundId;
        tab.LastRoundSummary = $"第{tab.CurrentShoeNumber}靴第{tab.CurrentRoundNumber}铺：{result?.ResultLabel}";
        tab.BetCloseUntil = null;
        await ReloadRoadmapAsync(tab);
        var r = tab.Roadmap;
        tab.LastCumulativeSummary = $"共{r.TotalGames}局 庄{r.BankerWins} 闲{r.PlayerWins} 和{r.TieCount} 庄对{r.BankerPairCount} 闲对{r.PlayerPairCount} 幸运六{r.LuckySixCount}";
        tab.GamePhase = GamePhase.StartRound;
    }
}
