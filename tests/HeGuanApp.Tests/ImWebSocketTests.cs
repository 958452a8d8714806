/*
 * Checks that the IM web socket raises pushed group messages and forced-logout notices on the
 * synchronization context that was current during ConnectAsync. RecordingContext runs each posted
 * callback inline while installing itself as Current. Handlers that capture Current therefore see
 * it only when the socket posts through it.
 */
using HeGuanApp.Services;

namespace HeGuanApp.Tests;

public class ImWebSocketTests : IClassFixture<ImPlatformFixture>
{
    /// <summary>Stands in for the UI thread's context: runs what is posted to it as the current context.</summary>
    private sealed class RecordingContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            var previous = Current;
            SetSynchronizationContext(this);
            // Current is restored after the callback so the posting thread does not keep this
            // context.
            d(state);
            SetSynchronizationContext(previous);
        }
    }

    [Fact]
    public async Task ReceivesGroupMessagesAndForceLogoutOnTheConnectingContext()
    {
        var token = await ImPlatformFixture.LoginDealerAsync();
        var ws = ServiceLocator.ImWebSocket;
        // RunContinuationsAsynchronously keeps the awaiting test code from resuming inline inside
        // the event handler on the posted context.
        var message = new TaskCompletionSource<(GroupMessageVo, SynchronizationContext?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var logout = new TaskCompletionSource<(string, SynchronizationContext?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first event if the handler fires again.
        ws.GroupMessageReceived += (_, m) => message.TrySetResult((m, SynchronizationContext.Current));
        ws.ForceLogout += (_, tip) => logout.TrySetResult((tip, SynchronizationContext.Current));

        var context = new RecordingContext();
        var previous = SynchronizationContext.Current;
        // The context is installed only around ConnectAsync and restored afterwards, so events
        // that reach it must come from what the connection captured.
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            await ws.ConnectAsync();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        // Wait until the server counts the socket as online.
        for (var i = 0; i < 50; i++)
        {
            var (_, _, members) = await ServiceLocator.HttpService.GetGroupMembersAsync(101, 0, token);
            if (members!.Single(m => m.UserId == 1).Online == true) break;
            await Task.Delay(100);
        }

        // The message is sent over HTTP and is expected to come back to the same user over the
        // socket.
        await ServiceLocator.HttpService.SendGroupMessageAsync(new GroupMessageSendRequest { GroupId = 101, Type = 0, Content = "推送" }, token);
        var (pushed, messageContext) = await message.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("推送", 101L), (pushed.Content, pushed.GroupId));
        Assert.Same(context, messageContext);

        // A second login for the same dealer makes the server push a forced logout to the open
        // socket.
        await ServiceLocator.LoginService.LoginAsync(ImPlatformFixture.Dealer, ImPlatformFixture.DealerPassword);
        var (tip, logoutContext) = await logout.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("其他设备", tip);
        Assert.Same(context, logoutContext);

        await ws.DisconnectAsync(graceful: true);
        // A second disconnect after a graceful one must not throw.
        await ws.DisconnectAsync();
    }
}
