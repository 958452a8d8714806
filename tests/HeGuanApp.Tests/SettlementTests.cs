/*
 * End-to-end settlement in group 101 for shoe 2, round 7. It checks that the round then shows in
 * the roadmap input, the roadmap view model, the group bet statistics, the latest round, the
 * settled round list, the round detail and the bet records. Statistics and round details leave
 * robots out unless excludeRobots is false.
 */
using HeGuanApp.Services;

namespace HeGuanApp.Tests;

public class SettlementTests : IClassFixture<ImPlatformFixture>
{
    private static HttpService Http => ServiceLocator.HttpService;

    [Fact]
    public async Task SettledRound_ShowsInRoadmapAndStatistics()
    {
        var token = await ImPlatformFixture.LoginDealerAsync();

        // Arguments are group, shoe, round, banker cards and player cards.
        var (ok, _, settled) = await ServiceLocator.BaccaratSettlement.SettleAsync(101, 2, 7, ["K", "6"], ["5", "Q"], token);
        Assert.True(ok);
        Assert.Equal("庄 幸运六", settled!.ResultLabel);

        var (_, _, input) = await Http.GetRoadmapInputAsync(101, token);
        var round = Assert.Single(input!.Rounds!);
        Assert.Equal((2, 7, "BANKER", 6, 5, true), (round.ShoeNumber, round.RoundNumber, round.ResultType, round.BankerTotal, round.PlayerTotal, round.LuckySix));
        var roadmap = new RoadmapViewModel();
        roadmap.Load(input);
        Assert.Equal((2, 1, 1), (roadmap.ShoeNumber, roadmap.BankerWins, roadmap.LuckySixCount));

        // 张三 庄 100 → +50（庄 6 点赢赔一半）；李四 闲 200 → -200；王五 幸运六 10 → +120；机器人 和 50 → -50。
        var (_, _, people) = await Http.GetGroupBetStatsAsync(101, token);
        // Without the robot, the bets total 100+200+10 = 310 and net 50−200+120 = −30. House
        // profit is the opposite, 30.
        Assert.Equal((1, 310m, -30m, 30m), (people!.SettledRoundCount, people.TotalBetAmount, people.TotalNetProfit, people.HouseProfit));
        Assert.Equal(3, people.UserStats!.Count);
        var (_, _, everyone) = await Http.GetGroupBetStatsAsync(101, token, excludeRobots: false);
        // Adding the robot's 50 tie bet gives 360 in bets and −80 net.
        Assert.Equal((360m, -80m), (everyone!.TotalBetAmount, everyone.TotalNetProfit));

        var (_, _, latest) = await Http.GetLatestRoundDetailAsync(101, token);
        // UserCount is 3 because the robot is left out by default, while the detail at 554 counts
        // 4 with robots included.
        Assert.Equal(("庄 幸运六", 3), (latest!.ResultLabel, latest.UserCount));
        Assert.Equal(50m, latest.UserStats!.Single(u => u.UserNickName == "张三").Bets!.Single().NetProfit);
        var (_, _, rounds) = await Http.GetSettledRoundsAsync(101, token);
        var listed = Assert.Single(rounds!.Records!);
        Assert.Equal(settled.RoundId, listed.RoundId);
        var (_, _, detail) = await Http.GetRoundDetailAsync(101, listed.RoundId!.Value, token, excludeRobots: false);
        Assert.Equal(4, detail!.UserCount);
        var (_, _, records) = await Http.GetGroupBetRecordsAsync(101, token);
        // Bet records list all four bets, the robot's included.
        Assert.Equal(4, records!.Records!.Count);
    }

    [Fact]
    public async Task Settle_IsRefusedInAGroupTheDealerDoesNotOwn()
    {
        var token = await ImPlatformFixture.LoginDealerAsync();

        var (ok, message, data) = await ServiceLocator.BaccaratSettlement.SettleAsync(103, 1, 1, ["A", "2"], ["3", "4"], token);

        Assert.False(ok);
        Assert.Equal("只有群主可以结算", message);
        Assert.Null(data);
    }
}
