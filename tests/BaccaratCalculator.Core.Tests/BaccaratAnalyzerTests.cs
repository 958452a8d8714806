/*
 * These tests drive BaccaratAnalyzer with fixed cards from the Cards helper and check what a
 * single round yields: the hand totals, the third-card decision, pair flags and outcomes. When
 * BetOptions are passed, they also check the per-bet lines, the portfolio figures and the summary
 * text. Without BetOptions, the bet results stay null.
 */
using BaccaratCalculator.Core;
using BaccaratCalculator.Core.Models;

namespace BaccaratCalculator.Core.Tests;

public class BaccaratAnalyzerTests
{
    private readonly BaccaratAnalyzer _analyzer = new();

    /// <summary>
    /// When no third card is given, its value becomes 0 and its Has flag is false, so the flag, not
    /// the card value, tells the analyzer whether that card was dealt.
    /// </summary>
    private static BaccaratRoundInput Cards(int b1, int b2, int p1, int p2, int? b3 = null, int? p3 = null) => new()
    {
        BankerCard1 = b1,
        BankerCard2 = b2,
        PlayerCard1 = p1,
        PlayerCard2 = p2,
        BankerCard3 = b3 ?? 0,
        HasBankerCard3 = b3.HasValue,
        PlayerCard3 = p3 ?? 0,
        HasPlayerCard3 = p3.HasValue,
    };

    [Fact]
    public void AnalyzeRound_ScoresDealtCards()
    {
        // Banker has 5+0=5 and draws 4 for 9. Player has 2+3=5 and draws 3 for 8. All cards are
        // known, so there is exactly one outcome.
        var a = _analyzer.AnalyzeRound(Cards(5, 0, 2, 3, b3: 4, p3: 3));

        Assert.Equal(5, a.BankerInitialTotal);
        Assert.Equal(9, a.BankerTotal);
        Assert.Equal(8, a.PlayerTotal);
        Assert.True(a.Decision.BankerDraws);
        Assert.Equal(BaccaratResult.BankerWin, Assert.Single(a.Outcomes).Result);
        Assert.Equal(1, a.Summary.BankerWins);
        Assert.Null(a.BetLines);
        Assert.Null(a.BetSimpleSummary);
    }

    [Fact]
    public void AnalyzeRound_PairOverridesWinOverCardValues()
    {
        // By card values, 0 and 0 would make a banker pair and 2 and 3 no player pair. The
        // overrides reverse both flags.
        var input = Cards(0, 0, 2, 3);
        input.HasBankerPairOverride = false;
        input.HasPlayerPairOverride = true;

        var a = _analyzer.AnalyzeRound(input);

        Assert.False(a.HasBankerPair);
        Assert.True(a.HasPlayerPair);
    }

    [Fact]
    public void AnalyzeHandTotals_ReducesTotalsAndKeepsBankerDrawFlag()
    {
        // A player total of 15 is reduced to 5. The banker wins with 6, which gives lucky six, and
        // the third-card flag passed in is carried into the outcome.
        var a = _analyzer.AnalyzeHandTotals(15, 6, bankerHasThirdCard: true);

        Assert.Equal(5, a.PlayerTotal);
        Assert.Equal(6, a.BankerTotal);
        var outcome = Assert.Single(a.Outcomes);
        Assert.True(outcome.BankerDrewThird);
        Assert.True(outcome.IsLuckySix);
    }

    [Fact]
    public void AnalyzeRound_BankerSixAgainstFivePaysHalfOnBanker()
    {
        // Banker has 3+3=6 and player has 2+3=5. A banker win with 6 pays the banker bet only
        // half: a stake of 100 nets 50, and that is the only possible result, so best and worst
        // are equal.
        var a = _analyzer.AnalyzeRound(Cards(3, 3, 2, 3), new BetOptions { UnitBet = 100, Units = 1, BetBanker = true });

        var line = Assert.Single(a.BetLines!);
        Assert.Equal("庄", line.Name);
        Assert.Equal(100m, line.Stake);
        Assert.Equal(50m, line.Net);
        Assert.Equal(1, line.WinCount);
        Assert.Equal(50m, a.BetPortfolio!.BestNet);
        Assert.Equal(50m, a.BetPortfolio.WorstNet);
        Assert.Equal("投注 100，净赢 50", a.BetSimpleSummary!.Text);
    }

    [Fact]
    public void AnalyzeRound_TieReturnsBankerAndPlayerStakes()
    {
        // Each line stakes 50 × 2 = 100, so three lines make 300. Banker 2+3 and player 1+4 both
        // total 5, a tie. The banker and player stakes come back with net 0, and the tie bet pays
        // 8 × 100 = 800.
        var bets = new BetOptions { UnitBet = 50, Units = 2, BetBanker = true, BetPlayer = true, BetTie = true };

        var a = _analyzer.AnalyzeRound(Cards(2, 3, 1, 4), bets);

        var lines = a.BetLines!;
        Assert.Equal(new[] { "庄", "闲", "和" }, lines.Select(l => l.Name));
        Assert.All(lines.Take(2), l => { Assert.Equal(0m, l.Net); Assert.Equal(1, l.PushCount); });
        Assert.Equal(800m, lines[2].Net);
        Assert.Equal(300m, a.BetPortfolio!.TotalStake);
        Assert.Equal("投注 300，净赢 800", a.BetSimpleSummary!.Text);
    }

    [Fact]
    public void AnalyzeRound_LuckySixPaysTwelveOrTwentyAndPairsFollowTheSummary()
    {
        // Each line stakes 10, and the lines come in the order banker pair, player pair, lucky
        // six. Banker 3,3 is a pair and pays 110. Player 2,3 is not a pair and loses 10. The
        // two-card banker six pays 12 to 1, which is 120.
        var twoCards = _analyzer.AnalyzeRound(Cards(3, 3, 2, 3),
            new BetOptions { UnitBet = 10, BetLuckySix = true, BetBankerPair = true, BetPlayerPair = true });
        Assert.Equal(new[] { 110m, -10m, 120m }, twoCards.BetLines!.Select(l => l.Net));

        // Banker 1+1=2 draws 4 for 6 and beats player 5. A three-card lucky six pays 20 to 1, so
        // 10 × 20 = 200.
        var threeCards = _analyzer.AnalyzeRound(Cards(1, 1, 2, 3, b3: 4), new BetOptions { UnitBet = 10, BetLuckySix = true });
        Assert.Equal(200m, Assert.Single(threeCards.BetLines!).Net);
    }

    [Fact]
    public void AnalyzeRound_LosingBetsGiveNetLoss()
    {
        // Banker 5 loses to player 1+7=8. The banker and tie bets each lose 100, for a net of
        // -200.
        var a = _analyzer.AnalyzeRound(Cards(2, 3, 1, 7), new BetOptions { UnitBet = 100, BetBanker = true, BetTie = true });

        Assert.Equal(2, a.BetLines!.Sum(l => l.LoseCount));
        Assert.Equal(-200m, a.BetPortfolio!.AverageNet);
        Assert.Equal("投注 200，净输 200", a.BetSimpleSummary!.Text);
    }
}
