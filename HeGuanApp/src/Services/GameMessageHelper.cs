using System.Text.RegularExpressions;
using HeGuanApp.Views.Pages;

namespace HeGuanApp.Services;

/// <summary>
/// 封盘倒计时与封盘通知文案。
/// </summary>
public static class GameMessageHelper
{
    private static readonly Regex CloseBetText = new(@"^第\d+靴第\d+铺 (封盘倒计时 \d+秒|已封盘)$");

    /// <summary>封盘截止时间还没到时显示倒计时。</summary>
    public static bool ShouldShowBetCloseCountdown(GroupChatTabItemVm tab) =>
        tab.BetCloseUntil is { } until && until > DateTime.Now;

    /// <summary>
    /// Whole seconds left, rounded up and never below 0; 0 when there is no deadline. The tick is
    /// not read: it only makes bindings ask again.
    /// </summary>
    public static int GetBetCloseRemainingSeconds(DateTime? until, int tick)
    {
        if (until is not { } u) return 0;
        return Math.Max(0, (int)Math.Ceiling((u - DateTime.Now).TotalSeconds));
    }

    /// <summary>如 "第3靴第12铺 封盘倒计时 20秒"，倒计时结束为 "第3靴第12铺 已封盘"。</summary>
    public static string BuildCloseBetMessageText(int shoe, int round, int remainSeconds) =>
        remainSeconds > 0
            ? $"第{shoe}靴第{round}铺 封盘倒计时 {remainSeconds}秒"
            : $"第{shoe}靴第{round}铺 已封盘";

    /// <summary>True exactly for the texts that BuildCloseBetMessageText makes.</summary>
    public static bool IsCloseBetMessage(string text) => CloseBetText.IsMatch(text);
}
