/*
 * Keeps the tokens and account details in login.json through AppDataFile. The file is read once
 * when the object is created. Every read and write takes one lock, and each change rewrites the
 * file while the lock is still held, so two saves never interleave.
 */
namespace HeGuanApp.Services;

/// <summary>
/// 登录信息（Token、刷新 Token、账号）保存在本地文件中，重启后仍可免登录。
/// </summary>
public class TokenStorageService
{
    private const string FileName = "login.json";
    private readonly object _lock = new();
    private readonly LoginData _data = AppDataFile.Load<LoginData>(FileName);

    public string? GetToken() { lock (_lock) return _data.AccessToken; }

    public string? GetRefreshToken() { lock (_lock) return _data.RefreshToken; }

    public void SaveToken(string token) => Update(d => d.AccessToken = token);

    public void SaveRefreshToken(string refreshToken) => Update(d => d.RefreshToken = refreshToken);

    /// <summary>
    /// All three account fields change and are saved in one write.
    /// </summary>
    public void SaveUserInfo(string username, string playerName, long accountId) => Update(d =>
    {
        d.Username = username;
        d.PlayerName = playerName;
        d.AccountId = accountId;
    });

    /// <summary>
    /// Returns the three values read under one lock, so they come from the same saved state.
    /// </summary>
    public (string? username, string? playerName, long? accountId) GetUserInfo()
    {
        lock (_lock) return (_data.Username, _data.PlayerName, _data.AccountId);
    }

    /// <summary>
    /// Drops both tokens and the account id; the username stays so the login window can prefill it.
    /// </summary>
    public void ClearLoginInfo() => Update(d =>
    {
        d.AccessToken = null;
        d.RefreshToken = null;
        d.AccountId = null;
    });

    /// <summary>
    /// Applies the change to the shared object and saves the whole object. Both happen inside the
    /// lock, so a reader never sees a half-applied change.
    /// </summary>
    private void Update(Action<LoginData> change)
    {
        lock (_lock)
        {
            change(_data);
            AppDataFile.Save(FileName, _data);
        }
    }

    private sealed class LoginData
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? Username { get; set; }
        public string? PlayerName { get; set; }
        public long? AccountId { get; set; }
    }
}
