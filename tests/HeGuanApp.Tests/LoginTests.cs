/*
 * Covers LoginService credentials checks and how HttpService handles a token made stale by a later
 * login, using the refresh token held in TokenStorage. LoginAsync returns success, message, access
 * token and refresh token.
 */
using HeGuanApp.Services;

namespace HeGuanApp.Tests;

public class LoginTests : IClassFixture<ImPlatformFixture>
{
    [Fact]
    public async Task Dealer_LogsInAndReadsOwnProfile()
    {
        var (ok, _, token, refresh) = await ServiceLocator.LoginService.LoginAsync(ImPlatformFixture.Dealer, ImPlatformFixture.DealerPassword);

        Assert.True(ok);
        Assert.False(string.IsNullOrEmpty(refresh));
        var (userOk, _, user) = await ServiceLocator.HttpService.GetUserInfoAsync(token!);
        Assert.True(userOk);
        Assert.Equal(ImPlatformFixture.Dealer, user!.UserName);
    }

    [Theory]
    [InlineData("dealer01", "wrong", "用户名或密码错误")]
    [InlineData("kefu01", "kefu123", "非荷官账号，无法登录")]
    public async Task WrongPasswordAndNonDealerAreRefused(string user, string password, string expected)
    {
        var (ok, message, token, _) = await ServiceLocator.LoginService.LoginAsync(user, password);

        Assert.False(ok);
        Assert.Equal(expected, message);
        Assert.Null(token);
    }

    [Fact]
    public async Task ExpiredToken_IsRefreshedWithTheStoredRefreshToken()
    {
        var oldToken = await ImPlatformFixture.LoginDealerAsync();
        // Logging in again makes the first token stale.
        await ImPlatformFixture.LoginDealerAsync();

        // The stale request fails with a "refreshed, retry" message instead of retrying. The new
        // token is left in TokenStorage.
        var (ok, message, _) = await ServiceLocator.HttpService.GetGroupListAsync(oldToken);

        Assert.False(ok);
        Assert.Equal("Token 已刷新，请重试", message);
        var newToken = ServiceLocator.TokenStorage.GetToken()!;
        Assert.True((await ServiceLocator.HttpService.GetGroupListAsync(newToken)).Success);
    }

    [Fact]
    public async Task FailedRefresh_RaisesTokenExpired()
    {
        var oldToken = await ImPlatformFixture.LoginDealerAsync();
        await ImPlatformFixture.LoginDealerAsync();
        // An unknown refresh token makes the refresh fail.
        ServiceLocator.TokenStorage.SaveRefreshToken("unknown");
        var expired = 0;
        void OnExpired(object? s, EventArgs e) => expired++;
        // TokenExpired is static, so the handler is removed in finally to keep it from counting in
        // other tests.
        HttpService.TokenExpired += OnExpired;
        try
        {
            var (ok, message, _) = await ServiceLocator.HttpService.GetGroupListAsync(oldToken);

            Assert.False(ok);
            Assert.Equal("未登录或登录已过期", message);
            // A failed refresh raises the event exactly once.
            Assert.Equal(1, expired);
        }
        finally
        {
            HttpService.TokenExpired -= OnExpired;
        }
    }
}
