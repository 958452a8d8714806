/*
 * Integration tests against ImPlatformFixture through ServiceLocator.HttpService. Each test logs
 * in as the dealer for a fresh token, and every call returns a (Success, message, data) tuple.
 * They expect the dealer to own groups 101 and 102 but not 103.
 */
using HeGuanApp.Services;

namespace HeGuanApp.Tests;

public class GroupChatTests : IClassFixture<ImPlatformFixture>
{
    /// <summary>
    /// A property, so every use reads the locator's current instance.
    /// </summary>
    private static HttpService Http => ServiceLocator.HttpService;

    [Fact]
    public async Task GroupList_HoldsTheDealersGroups()
    {
        var token = await ImPlatformFixture.LoginDealerAsync();

        var (ok, _, groups) = await Http.GetGroupListAsync(token);

        Assert.True(ok);
        var list = groups!;
        Assert.Equal(new long?[] { 101, 102, 103 }, list.Select(g => g.Id));
        Assert.Equal("荷官小美", list[0].OwnerName);
        Assert.False(string.IsNullOrEmpty(list[0].VideoUrl));
        // KefuIs is checked only on the third group, which reports 0.
        Assert.Equal(0, list[2].KefuIs);
    }

    [Fact]
    public async Task PauseWithCountdownAndResume_AreForTheOwnerOnly()
    {
        var token = await ImPlatformFixture.LoginDealerAsync();

        // The second argument is a countdown in seconds. GetGroupByIdAsync then reports an end
        // time about that far ahead.
        Assert.True((await Http.PauseGroupAsync(101, 30, token)).Success);
        var (_, _, paused) = await Http.GetGroupByIdAsync(101, token);
        Assert.True(paused!.IsPaused);
        // The 25 to 31 second window allows for request time and clock drift.
        Assert.InRange((paused.CountdownEndTime!.Value - DateTime.Now).TotalSeconds, 25, 31);

        Assert.True((await Http.ResumeGroupAsync(101, token)).Success);
        var (_, _, resumed) = await Http.GetGroupByIdAsync(101, token);
        Assert.False(resumed!.IsPaused);
        // Resuming clears the countdown end time as well as the paused flag.
        Assert.Null(resumed.CountdownEndTime);

        // A null countdown is accepted, but group 103 is refused with the owner-only message.
        var (notOwnerOk, message) = await Http.PauseGroupAsync(103, null, token);
        Assert.False(notOwnerOk);
        Assert.Equal("只有群主可以暂停或恢复投注", message);
    }

    [Fact]
    public async Task SendHistoryAndRecall()
    {
        var token = await ImPlatformFixture.LoginDealerAsync();
        // Page 1 with 50 per page. The first entry is a message from another sender, which is used
        // later for the refused recall.
        var (_, _, history) = await Http.GetGroupMessageHistoryAsync(101, 1, 50, token);
        var customerMessage = history![0];

        var (sentOk, _, sent) = await Http.SendGroupMessageAsync(
            new GroupMessageSendRequest { GroupId = 101, Type = 0, Content = "欢迎 #开心;", QuoteMessageId = customerMessage.Id }, token);
        Assert.True(sentOk);
        Assert.Equal(customerMessage.Content, sent!.QuoteMessage!.Content);

        var (_, _, after) = await Http.GetGroupMessageHistoryAsync(101, 1, 50, token);
        // The new message comes back last, so history is ordered oldest first.
        var last = after!.Last();
        Assert.Equal(sent.Id, last.Id);
        Assert.Equal("荷官小美", last.SendNickName);
        Assert.True((await Http.MarkGroupMessagesReadAsync(101, token)).Success);

        var (recallOk, _, recalled) = await Http.RecallGroupMessageAsync(sent.Id!.Value, token);
        Assert.True(recallOk);
        // A recall returns the same message turned into type 10.
        Assert.Equal(10, recalled!.Type);
        // Recalling someone else's message is refused with a message.
        var (othersOk, othersMessage, _) = await Http.RecallGroupMessageAsync(customerMessage.Id!.Value, token);
        Assert.False(othersOk);
        Assert.Equal("只能撤回自己发送的消息", othersMessage);
    }
}
