/*
 * Covers BaccaratSettlementService.AnalyzeRound turning card rank strings into totals, a result
 * and a label, and SettleAsync rejecting bad cards. HttpService is built directly, and the failing
 * settle is expected to return before any request is made.
 */
using BaccaratCalculator.Core.Models;
using HeGuanApp.Services;

namespace HeGuanApp.Tests;

public class SettlementAnalysisTests
{
    private readonly BaccaratSettlementService _settlement = new(new HttpService());

    [Fact]
    public void AnalyzeRound_TurnsCardsIntoTotalsAndLabel()
    {
        // K and 6 give banker 6, and 5 and Q give player 5, with face cards counting 0. A banker
        // win on 6 adds the lucky-six label.
        var round = _settlement.AnalyzeRound(["K", "6"], ["5", "Q"]);

        Assert.Equal(6, round.Analysis.BankerTotal);
        Assert.Equal(5, round.Analysis.PlayerTotal);
        Assert.Equal(BaccaratResult.BankerWin, round.Result);
        Assert.Equal("庄 幸运六", round.ResultLabel);
    }

    [Fact]
    public void AnalyzeRound_ThirdCardsCountAndPairsNeedTheSameRank()
    {
        // 10+K+9 = 9 and Q+Q+A = 1. 10 and K both count 0 but are not a pair, while Q and Q are.
        var round = _settlement.AnalyzeRound(["10", "K", "9"], ["Q", "Q", "A"]);

        Assert.Equal(9, round.Analysis.BankerTotal);
        Assert.Equal(1, round.Analysis.PlayerTotal);
        Assert.False(round.Analysis.HasBankerPair);
        Assert.True(round.Analysis.HasPlayerPair);
        Assert.Equal("庄 闲对", round.ResultLabel);
        // A+2 = 3 and 3+10 = 3, so the label is the tie text.
        Assert.Equal("和", _settlement.AnalyzeRound(["A", "2"], ["3", "10"]).ResultLabel);
    }

    [Fact]
    public async Task UnknownCardThrowsAndSettleReportsItWithoutACall()
    {
        Assert.Throws<ArgumentException>(() => _settlement.AnalyzeRound(["X", "2"], ["3", "4"]));

        // "1" is not a recognised rank, so settling fails with a message naming it and no data.
        var (ok, message, data) = await _settlement.SettleAsync(1, 1, 1, ["1", "2"], ["3", "4"], "token");
        Assert.False(ok);
        Assert.Contains("1", message);
        Assert.Null(data);
    }
}
