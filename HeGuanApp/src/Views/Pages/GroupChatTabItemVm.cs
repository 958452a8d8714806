/*
 * Bindable state for one group's tab in the chat window. It holds the group's identity, which is
 * fixed at creation, along with the game phase, the bet-close countdown, the round summaries, a
 * roadmap and the message list. Most setters raise PropertyChanged so bound UI controls refresh.
 * The countdown text properties are computed on read through GameMessageHelper. They are
 * re-announced whenever BetCloseUntil or CountdownTick is set, so repeatedly assigning
 * CountdownTick is what makes the shown seconds update.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using HeGuanApp.Services;
using HeGuanApp.Views.Controls;

namespace HeGuanApp.Views.Pages;

/// <summary>聊天窗单个群的 TabItem 绑定数据。</summary>
public sealed class GroupChatTabItemVm : INotifyPropertyChanged
{
    public long GroupId { get; init; }
    public string Title { get; init; } = "";
    public bool CanChat { get; init; }
    public long? OwnerId { get; init; }
    public int? KefuIs { get; init; }
    public string? VideoUrl { get; init; }

    private bool _isPaused;
    /// <summary>
    /// The notification fires on every assignment, even when the value is unchanged.
    /// </summary>
    public bool IsPaused { get => _isPaused; set { _isPaused = value; OnPropertyChanged(nameof(IsPaused)); } }

    private int _countdownSeconds;
    public int CountdownSeconds { get => _countdownSeconds; set { _countdownSeconds = value; OnPropertyChanged(nameof(CountdownSeconds)); } }

    private GamePhase _gamePhase = GamePhase.StartRound;
    /// <summary>
    /// GameButtonText is derived from the phase, so it is announced here as well, or the button
    /// label would go stale.
    /// </summary>
    public GamePhase GamePhase { get => _gamePhase; set { _gamePhase = value; OnPropertyChanged(nameof(GamePhase)); OnPropertyChanged(nameof(GameButtonText)); } }

    /// <summary>
    /// Any phase value not listed here falls back to the StartRound label.
    /// </summary>
    public string GameButtonText => GamePhase switch
    {
        GamePhase.StartRound => "开局",
        GamePhase.CloseBetting => "封盘",
        GamePhase.RevealCards => "开牌",
        _ => "开局"
    };

    /// <summary>
    /// These two counters raise no change notification, so bound views will not see updates to
    /// them.
    /// </summary>
    public int CurrentShoeNumber { get; set; } = 1;
    public int CurrentRoundNumber { get; set; } = 1;

    private DateTime? _betCloseUntil;
    public DateTime? BetCloseUntil
    {
        get => _betCloseUntil;
        // Only the derived countdown properties are announced here, not BetCloseUntil itself.
        set { _betCloseUntil = value; NotifyCountdownProperties(); }
    }

    private int _countdownTick;
    /// <summary>倒计时刷新计数。</summary>
    public int CountdownTick
    {
        get => _countdownTick;
        // The tick is passed to GetBetCloseRemainingSeconds, so changing it re-evaluates the
        // remaining time and refreshes the derived properties.
        set { _countdownTick = value; NotifyCountdownProperties(); }
    }

    /// <summary>是否显示封盘倒计时。</summary>
    public bool ShowBetCloseCountdown => GameMessageHelper.ShouldShowBetCloseCountdown(this);

    /// <summary>剩余秒数，仅在 ShowBetCloseCountdown 为 true 时有效。</summary>
    public int BetCloseRemainingSeconds => GameMessageHelper.GetBetCloseRemainingSeconds(BetCloseUntil, _countdownTick);

    /// <summary>
    /// With 5 seconds remaining this reads "封盘倒计时 5秒". When the countdown is hidden it is empty.
    /// </summary>
    public string CountdownDisplayText =>
        ShowBetCloseCountdown ? $"封盘倒计时 {BetCloseRemainingSeconds}秒" : string.Empty;

    /// <summary>倒计时相关属性变化时通知 UI。</summary>
    public void NotifyCountdownProperties()
    {
        OnPropertyChanged(nameof(ShowBetCloseCountdown));
        OnPropertyChanged(nameof(BetCloseRemainingSeconds));
        OnPropertyChanged(nameof(CountdownDisplayText));
    }

    private string? _lastRoundSummary;
    public string? LastRoundSummary { get => _lastRoundSummary; set { _lastRoundSummary = value; OnPropertyChanged(nameof(LastRoundSummary)); } }

    private string? _lastCumulativeSummary;
    public string? LastCumulativeSummary { get => _lastCumulativeSummary; set { _lastCumulativeSummary = value; OnPropertyChanged(nameof(LastCumulativeSummary)); } }

    /// <summary>
    /// Setting this raises no notification.
    /// </summary>
    public long? LastRoundId { get; set; }

    /// <summary>
    /// Created once per tab and never replaced, so bindings to it stay valid.
    /// </summary>
    public RoadmapViewModel Roadmap { get; } = new RoadmapViewModel();

    /// <summary>本群聊天消息（历史与实时推送），按时间顺序。</summary>
    public ObservableCollection<GroupChatMessageLineVm> Messages { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
