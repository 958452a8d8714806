using HeGuanApp.Services;
using ImPlatform;
using Microsoft.AspNetCore.Builder;

namespace HeGuanApp.Tests;

/// <summary>
/// Starts the IM platform stand-in on the loopback addresses that this folder's appsettings.json
/// gives AppConfig, with fresh state for each test class, and the program's services beside it.
/// </summary>
public sealed class ImPlatformFixture : IAsyncLifetime
{
    public const string Dealer = "dealer01";
    public const string DealerPassword = "dealer123";

    private readonly WebApplication _server = ImPlatformServer.Build("http://127.0.0.1:19999", "http://127.0.0.1:18878");

    public async Task InitializeAsync()
    {
        ServiceLocator.Initialize();
        await _server.StartAsync();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>Logs the dealer in as LoginWindow does and keeps the tokens.</summary>
    public static async Task<string> LoginDealerAsync()
    {
        var (ok, message, token, refresh) = await ServiceLocator.LoginService.LoginAsync(Dealer, DealerPassword);
        Assert.True(ok, message);
        ServiceLocator.TokenStorage.SaveToken(token!);
        ServiceLocator.TokenStorage.SaveRefreshToken(refresh!);
        return token!;
    }
}
