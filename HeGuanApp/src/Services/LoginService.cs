/*
 * Passes the dealer's credentials to HttpService and hands back its success flag, message and both
 * tokens unchanged; it does not store the tokens itself.
 */
namespace HeGuanApp.Services;

/// <summary>
/// 荷官登录：经 HttpService.PostKefuLoginAsync 以荷官端（terminal 0）登录。
/// </summary>
public class LoginService
{
    private readonly HttpService _httpService;

    public LoginService(HttpService httpService)
    {
        _httpService = httpService;
    }

    public Task<(bool Success, string Message, string? AccessToken, string? RefreshToken)> LoginAsync(string userName, string password) =>
        _httpService.PostKefuLoginAsync(userName, password, terminal: 0);
}
