/*
 * Checks GameMessageHelper building and recognising bet-closing notice text and rounding the
 * remaining seconds. It also checks the countdown text shown by GroupChatTabItemVm and how
 * GroupChatMessageLineVm.From maps a GroupMessageVo into a display line. No server is involved,
 * and time checks use offsets from DateTime.Now.
 */
using HeGuanApp.Services;
using HeGuanApp.Views.Controls;
using HeGuanApp.Views.Pages;

namespace HeGuanApp.Tests;

public class GameMessageTests
{
    [Fact]
    public void CloseBetText_IsBuiltAndRecognised()
    {
        Assert.Equal("第3靴第12铺 封盘倒计时 20秒", GameMessageHelper.BuildCloseBetMessageText(3, 12, 20));
        // Zero seconds switches from the countdown wording to the closed wording.
        Assert.Equal("第3靴第12铺 已封盘", GameMessageHelper.BuildCloseBetMessageText(3, 12, 0));
        Assert.True(GameMessageHelper.IsCloseBetMessage("第3靴第12铺 封盘倒计时 20秒"));
        Assert.True(GameMessageHelper.IsCloseBetMessage("第3靴第12铺 已封盘"));
        // Recognition needs the exact format: extra trailing characters or a missing shoe/round
        // prefix are rejected.
        Assert.False(GameMessageHelper.IsCloseBetMessage("第3靴第12铺 已封盘了"));
        Assert.False(GameMessageHelper.IsCloseBetMessage("封盘倒计时 20秒"));
    }

    [Fact]
    public void Countdown_RoundsUpAndStopsAtZero()
    {
        // A null deadline and a past deadline both give 0, never a negative number.
        Assert.Equal(0, GameMessageHelper.GetBetCloseRemainingSeconds(null, 0));
        Assert.Equal(0, GameMessageHelper.GetBetCloseRemainingSeconds(DateTime.Now.AddSeconds(-5), 0));
        // 2.5 seconds left rounds up to 3.
        Assert.Equal(3, GameMessageHelper.GetBetCloseRemainingSeconds(DateTime.Now.AddSeconds(2.5), 0));

        var tab = new GroupChatTabItemVm();
        Assert.Equal("", tab.CountdownDisplayText);
        // 19.5 seconds ahead shows 20 in the display text, the same round-up.
        tab.BetCloseUntil = DateTime.Now.AddSeconds(19.5);
        Assert.True(tab.ShowBetCloseCountdown);
        Assert.Equal("封盘倒计时 20秒", tab.CountdownDisplayText);
        tab.BetCloseUntil = DateTime.Now.AddSeconds(-1);
        Assert.False(tab.ShowBetCloseCountdown);
    }

    [Fact]
    public void MessageLine_TextLinesKnowTheSenderAndCloseBetNotices()
    {
        // The second argument is compared with SendId, and a match makes the line IsSelf and
        // recallable. Type 0 is plain text.
        var mine = GroupChatMessageLineVm.From(new GroupMessageVo { Id = 5, SendId = 1, SendNickName = "荷官", Type = 0, Content = "第1靴第2铺 封盘倒计时 30秒" }, 1);
        Assert.True(mine.IsSelf);
        Assert.True(mine.CanRecall);
        Assert.True(mine.IsCloseBetMessage);
        // A recognised notice is rewritten in place. With zero seconds it becomes the closed text.
        mine.UpdateCloseBetCountdown(1, 2, 0);
        Assert.Equal("第1靴第2铺 已封盘", mine.PlainText);

        var other = GroupChatMessageLineVm.From(new GroupMessageVo
        {
            Id = 6, SendId = 2, Type = 0, Content = "hi", Receipt = true, ReadedCount = 3,
            QuoteMessage = new QuoteMessageVo { SendId = 7, Type = 1 }, AtUserIds = [1, 2],
        }, 1);
        // With no nickname, the name falls back to a prefix plus the SendId.
        Assert.Equal("用户2", other.NickLine);
        Assert.False(other.CanRecall);
        Assert.True(other.CanQuote);
        Assert.False(other.IsCloseBetMessage);
        // The same update leaves text that is not a notice untouched.
        other.UpdateCloseBetCountdown(1, 2, 0);
        Assert.Equal("hi", other.PlainText);
        // The quote line uses the fallback name of the quoted sender and a placeholder for a type
        // 1 quote.
        Assert.Equal("用户7: [图片]", other.QuoteLine);
        Assert.Equal("3 人已读", other.ReceiptText);
        Assert.Equal("@ 2 人", other.AtHint);
    }

    [Fact]
    public void MessageLine_ParsesImageFileAndRecall()
    {
        // Type 1 content is read as JSON with thumbUrl and originUrl, and no current user id is
        // given.
        var image = GroupChatMessageLineVm.From(new GroupMessageVo { Id = 1, Type = 1, Content = "{\"thumbUrl\":\"http://h/t.png\",\"originUrl\":\"http://h/o.png\"}" }, null);
        Assert.True(image.ShowImageBubble);
        Assert.Equal("http://h/t.png", image.ImageThumbUrl);
        Assert.Equal("http://h/o.png", image.ImageOriginUrl);

        var file = GroupChatMessageLineVm.From(new GroupMessageVo { Id = 2, Type = 2, Content = "{\"name\":\"a.pdf\",\"url\":\"http://h/a.pdf\",\"size\":1536}" }, null);
        Assert.True(file.ShowFileBubble);
        // 1536 bytes divided by 1024 gives 1.5, shown as "1.5 KB".
        Assert.Equal(("a.pdf", "1.5 KB"), (file.FileName, file.FileSizeText));

        var broken = GroupChatMessageLineVm.From(new GroupMessageVo { Id = 3, Type = 4, Content = "not json" }, null);
        // Malformed JSON for type 4 does not throw. VideoUri stays null.
        Assert.Null(broken.VideoUri);

        var recall = GroupChatMessageLineVm.From(new GroupMessageVo { Id = 4, SendId = 1, SendNickName = "荷官", Type = 10, Content = "x" }, 1);
        // Type 10 replaces the content with a recall notice naming the sender. It shows no bubble
        // and allows neither recall nor quote.
        Assert.Equal("「荷官」撤回了一条消息", recall.PlainText);
        Assert.False(recall.ShowTextBubble);
        Assert.False(recall.CanRecall);
        Assert.False(recall.CanQuote);
    }
}
