/*
 * Integration tests for the dealer's profile update, password change, image upload and file upload
 * with a stale token, all through ServiceLocator.HttpService against ImPlatformFixture.
 */
using HeGuanApp.Services;

namespace HeGuanApp.Tests;

public class UserTests : IClassFixture<ImPlatformFixture>
{
    private static HttpService Http => ServiceLocator.HttpService;

    [Fact]
    public async Task UserUpdate_IsReadBack()
    {
        var token = await ImPlatformFixture.LoginDealerAsync();
        var (_, _, user) = await Http.GetUserInfoAsync(token);
        // The object returned by GetUserInfoAsync is edited and sent back whole.
        user!.NickName = "荷官小丽";
        user.Sex = 1;

        Assert.True((await Http.UpdateUserInfoAsync(user, token)).Success);

        var (_, _, again) = await Http.GetUserInfoAsync(token);
        Assert.Equal(("荷官小丽", 1), (again!.NickName, again.Sex));
    }

    [Fact]
    public async Task PasswordChange_ChecksTheOldPassword()
    {
        var token = await ImPlatformFixture.LoginDealerAsync();

        // A wrong old password is refused with its own message before anything changes.
        var (wrongOk, wrongMessage, _) = await Http.ModifyPasswordAsync(
            new ModifyPasswordRequest { OldPassword = "nope", NewPassword = "newpass1", ConfirmPassword = "newpass1" }, token);
        Assert.False(wrongOk);
        Assert.Equal("原密码错误", wrongMessage);

        var request = new ModifyPasswordRequest { OldPassword = ImPlatformFixture.DealerPassword, NewPassword = "newpass1", ConfirmPassword = "newpass1" };
        Assert.True((await Http.ModifyPasswordAsync(request, token)).Success);
        // After the change, the new password logs in and the old one is refused.
        Assert.True((await ServiceLocator.LoginService.LoginAsync(ImPlatformFixture.Dealer, "newpass1")).Success);
        Assert.False((await ServiceLocator.LoginService.LoginAsync(ImPlatformFixture.Dealer, ImPlatformFixture.DealerPassword)).Success);
    }

    [Fact]
    public async Task ImageUpload_GivesOriginAndThumbUrls()
    {
        var token = await ImPlatformFixture.LoginDealerAsync();
        // A unique temp file name keeps runs from colliding.
        var path = Path.Combine(Path.GetTempPath(), $"avatar-{Guid.NewGuid():N}.png");
        byte[] bytes = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        await File.WriteAllBytesAsync(path, bytes);

        // withThumb makes the response include a thumbnail URL.
        var (ok, _, data) = await Http.UploadImageAsync(path, token, isPermanent: true, withThumb: true);

        Assert.True(ok);
        Assert.NotNull(data!.ThumbUrl);
        using var client = new HttpClient();
        // Downloading OriginUrl returns exactly the uploaded bytes.
        Assert.Equal(bytes, await client.GetByteArrayAsync(data.OriginUrl));
        // A missing path gives a failed result instead of throwing.
        Assert.False((await Http.UploadImageAsync(path + ".missing", token)).Success);
    }

    [Fact]
    public async Task FileUpload_WithExpiredToken_RetriesOnceWithTheRefreshedToken()
    {
        var oldToken = await ImPlatformFixture.LoginDealerAsync();
        // The second login makes oldToken stale.
        await ImPlatformFixture.LoginDealerAsync();
        var path = Path.Combine(Path.GetTempPath(), $"file-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(path, "局数表");

        // WaitAsync caps the wait at 10 seconds. The upload with the stale token fails with this
        // message, and the refreshed token in TokenStorage then succeeds.
        var (ok, message, _) = await Http.UploadFileAsync(path, oldToken).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(ok);
        Assert.Equal("Token expired, retry", message);
        Assert.True((await Http.UploadFileAsync(path, ServiceLocator.TokenStorage.GetToken()!)).Success);
    }
}
