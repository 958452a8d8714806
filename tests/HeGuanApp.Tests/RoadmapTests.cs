/*
 * Tests RoadmapMapper turning a RoadmapRoundInputVo into a GameResult, and RoadmapViewModel.Load
 * building every road, the counts and the prediction from one input. Round fixes the player total
 * at 0 and defaults the banker total to 0.
 */
using BaccaratScoreboard.Core.Models;
using HeGuanApp.Services;

namespace HeGuanApp.Tests;

public class RoadmapTests
{
    private static RoadmapRoundInputVo Round(string type, int bankerTotal = 0, bool bankerPair = false) =>
        new() { ResultType = type, BankerTotal = bankerTotal, PlayerTotal = 0, HasBankerPair = bankerPair };

    [Fact]
    public void ToGameResult_MapsTypesPairsAndLuckySix()
    {
        // A banker win with a banker total of 6 sets LuckySix, the player pair flag is carried
        // over, and RoundNumber becomes GameNumber.
        var banker = RoadmapMapper.ToGameResult(new RoadmapRoundInputVo
        {
            ResultType = "banker", BankerTotal = 6, PlayerTotal = 3, RoundNumber = 12, HasPlayerPair = true,
        });
        Assert.Equal(ResultType.Banker, banker.Result);
        Assert.True(banker.LuckySix);
        Assert.True(banker.PlayerPair);
        Assert.False(banker.BankerPair);
        Assert.Equal(12, banker.GameNumber);
        Assert.Equal("庄 闲对 幸运六", banker.ToString());

        // The type is matched regardless of case: "banker" and "PLAYER" both map.
        Assert.Equal(ResultType.Player, RoadmapMapper.ToGameResult(Round("PLAYER")).Result);
        // A round with no type set maps to Tie.
        Assert.Equal(ResultType.Tie, RoadmapMapper.ToGameResult(new RoadmapRoundInputVo()).Result);
        // A total of 6 marks lucky six only on a banker win, so a tie with 6 does not.
        Assert.False(RoadmapMapper.ToGameResult(Round("TIE", bankerTotal: 6)).LuckySix);
    }

    [Fact]
    public void Load_ComputesEveryRoadAndCountsFromTheRounds()
    {
        var vm = new RoadmapViewModel();
        var changes = 0;
        vm.PropertyChanged += (_, _) => changes++;

        vm.Load(new RoadmapInputVo
        {
            ShoeNumber = 3,
            Rounds = [Round("BANKER", 6, bankerPair: true), Round("PLAYER", 2), Round("BANKER", 7), Round("BANKER", 7), Round("TIE", 5)],
        });

        // Load raises exactly one PropertyChanged for the whole update.
        Assert.Equal(1, changes);
        Assert.Equal(3, vm.ShoeNumber);
        // Without Stats, counts come from the rounds. Only the first round is a banker win with 6,
        // so lucky six is 1.
        Assert.Equal((5, 3, 1, 1, 1, 1), (vm.TotalGames, vm.BankerWins, vm.PlayerWins, vm.TieCount, vm.BankerPairCount, vm.LuckySixCount));
        // The big road has columns B | P | BB with the tie on the last banker, which makes 4
        // cells. That last banker sits at row 1, column 2.
        Assert.Equal(4, vm.BigRoadCells.Count);
        Assert.Equal(1, vm.BigRoadCells.Single(c => c.Row == 1 && c.Col == 2).TieCount);
        Assert.Equal(new[] { CellType.RedHollow, CellType.BlueHollow }, vm.BigEyeRoadCells.Select(c => c.CellType));
        Assert.Equal(CellType.BlueSolid, Assert.Single(vm.SmallRoadCells).CellType);
        Assert.Empty(vm.CockroachRoadCells);
        Assert.Equal(4, vm.ThreeStarRoadCells.Count);
        // The bead road keeps all five rounds, including the tie, while the three-star road folds
        // the tie and has 4.
        Assert.Equal(5, vm.BeadRoadCells.Count);
        Assert.Equal("六", vm.BeadRoadCells[0].Text);
        Assert.Equal(CellType.RedHollow, vm.Prediction!.BigEyeIfBanker);
    }

    [Fact]
    public void Load_TakesCountsFromStatsWhenGiven()
    {
        var vm = new RoadmapViewModel();

        vm.Load(new RoadmapInputVo
        {
            Rounds = [Round("PLAYER")],
            Stats = new RoadmapStatsVo { TotalGames = 40, BankerWins = 20, PlayerWins = 15, TieCount = 5 },
        });

        // Given Stats, the counts come from it while the roads are still drawn from the rounds,
        // here one cell.
        Assert.Equal((40, 20, 15, 5), (vm.TotalGames, vm.BankerWins, vm.PlayerWins, vm.TieCount));
        Assert.Single(vm.BigRoadCells);
    }
}
