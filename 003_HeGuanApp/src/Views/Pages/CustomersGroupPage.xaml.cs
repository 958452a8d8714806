using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using HeGuanApp.Services;

namespace HeGuanApp.Views.Pages;

/// <summary>
/// Read-only row for the group grid; all labels and permission flags are computed once in the
/// constructor, so a refresh rebuilds the rows.
/// </summary>
public sealed class GroupRowViewModel
{
    public GroupRowViewModel(GroupVo g, long? currentUserId = null)
    {
        Id = g.Id;
        Name = string.IsNullOrWhiteSpace(g.Name) ? "(未命名)" : g.Name;
        // The first non-null name wins; an empty but non-null owner name is still shown as is and
        // does not fall through.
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
        // Null flags count as false, so a group with no quit, dissolve or ban data can be opened.
        CanOpenChat = g.Quit != true && g.Dissolve != true && g.IsBanned != true;
        // With no known user id nobody is treated as owner, so pause and resume both stay
        // disabled.
        var isOwner = currentUserId.HasValue && g.OwnerId == currentUserId.Value;
        // Pausing needs an open, unpaused group, but resuming only needs ownership, so a paused
        // group that is also banned can still be resumed.
        CanPause = !IsPaused && CanOpenChat && isOwner;
        CanResume = IsPaused && isOwner;

        // When several flags are set, the first match decides the label: dissolved, then banned,
        // then paused.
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
    public ObservableCollection<GroupChatTabItemVm> ChatTabs { get; } = new();

    private readonly ObservableCollection<GroupRowViewModel> _rows = new();
    private readonly HttpService _http = ServiceLocator.HttpService;
    private long? _myUserId;

    public CustomersGroupPage()
    {
        DataContext = this;
        InitializeComponent();
        GroupsGrid.ItemsSource = _rows;
    }

    private async void CustomersGroupPage_OnLoaded(object sender, RoutedEventArgs e) =>
        await LoadGroupsAsync();

    private async void RefreshButton_OnClick(object sender, RoutedEventArgs e) =>
        await LoadGroupsAsync();

    /// <summary>
    /// Every run clears and rebuilds both the rows and the chat tabs, so tab state from earlier
    /// loads is dropped.
    /// </summary>
    private async Task LoadGroupsAsync()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        ErrorText.Text = "";
        StatusText.Text = "加载中…";
        // Disabled during the load to block overlapping reloads; the finally block turns it back
        // on on every path.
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

            // Reset before the lookup so that a failed user info call leaves no stale owner rights
            // from an earlier load.
            _myUserId = null;
            var userInfoResult = await _http.GetUserInfoAsync(token);
            var (uok, _, user) = userInfoResult;
            // Ids of zero or below are taken as unknown, which removes pause and resume rights for
            // every row.
            if (uok && user?.Id is long id && id > 0)
            {
                _myUserId = user.Id;
            }

            _rows.Clear();
            ChatTabs.Clear();
            // Groups the user has quit are dropped here, so the "已退出" member label never shows in
            // the grid.
            var list = (data ?? new List<GroupVo>()).Where(x => x.Quit != true).ToList();
            // Customer groups (KefuIs 1) come first, then the rest by name, with a null name
            // sorted as empty.
            foreach (var g in list.OrderByDescending(x => x.KefuIs == 1).ThenBy(x => x.Name ?? ""))
                _rows.Add(new GroupRowViewModel(g, _myUserId));

            foreach (var row in _rows.Where(r => r.CanOpenChat))
            {
                // Rows without an id get no chat tab, even when they can be opened.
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

    private async void PauseButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.DataContext is not GroupRowViewModel row || row.Id is not long gid)
            return;
        var token = ServiceLocator.TokenStorage.GetToken();
        // Whatever the outcome, the buttons keep their old state until the list is reloaded after
        // a success.
        var (ok, message) = await _http.PauseGroupAsync(gid, null, token);
        if (!ok)
        {
            MessageBox.Show(message ?? "暂停失败");
            return;
        }

        await LoadGroupsAsync();
    }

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
}
