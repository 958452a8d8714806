/*
 * Checks that TokenStorageService and GameStateStorage persist values so a new instance reads what
 * another saved. ClearLoginInfo removes both tokens and the third user-info value but keeps the
 * username and nickname.
 */
using HeGuanApp.Services;

namespace HeGuanApp.Tests;

public class StorageTests
{
    [Fact]
    public void TokenStorage_IsReadBackByANewInstanceAndClearKeepsTheUsername()
    {
        var storage = new TokenStorageService();
        storage.SaveToken("access-1");
        storage.SaveRefreshToken("refresh-1");
        storage.SaveUserInfo("dealer01", "荷官", 0);

        var again = new TokenStorageService();
        Assert.Equal("access-1", again.GetToken());
        Assert.Equal("refresh-1", again.GetRefreshToken());
        // The cast gives the expected tuple the same long? element type that GetUserInfo returns.
        Assert.Equal(("dealer01", "荷官", (long?)0), again.GetUserInfo());

        again.ClearLoginInfo();
        var cleared = new TokenStorageService();
        Assert.Null(cleared.GetToken());
        Assert.Null(cleared.GetRefreshToken());
        // After clearing, only the third element is null.
        Assert.Equal(("dealer01", "荷官", (long?)null), cleared.GetUserInfo());
    }

    [Fact]
    public void GameState_IsReadBackByANewInstance()
    {
        var state = new GameStateStorage();
        state.SaveShoeAndRound(3, 41);
        state.SaveCountdownSeconds(45);

        var again = new GameStateStorage();
        // Shoe, round and countdown are compared as one tuple.
        Assert.Equal((3, 41, 45), (again.GetLastShoeNumber(), again.GetLastRoundNumber(), again.GetLastCountdownSeconds()));
    }
}
