/*
 * These tests check BaccaratRulesEngine on explicit card points, passed as two banker cards, then
 * two player cards, then any third cards. They cover naturals, the third-card rules, pairs, lucky
 * six and the banker's drawing table. They also cover enumerating unknown third cards into outcome
 * lists and summing those outcomes. A third card given to the engine is used only when the rules
 * call for it.
 */
using BaccaratCalculator.Core;
using BaccaratCalculator.Core.Models;

namespace BaccaratCalculator.Core.Tests;

public class BaccaratRulesEngineTests
{
    private readonly BaccaratRulesEngine _rules = new();

    [Fact]
    public void CalculateResult_NaturalIgnoresThirdCards()
    {
        // Banker has 4+5=9, a natural, so both given third cards are dropped and each hand keeps
        // two cards.
        var r = _rules.CalculateResult(4, 5, 3, 4, playerCard3: 5, bankerCard3: 1);

        Assert.Equal(BaccaratResult.BankerWin, r.Result);
        Assert.Equal("庄家天牌(9)", r.Description);
        Assert.Equal(new List<int> { 3, 4 }, r.PlayerHand.CardPoints);
        Assert.Equal(new List<int> { 4, 5 }, r.BankerHand.CardPoints);
    }

    [Fact]
    public void CalculateResult_DrawsThirdCardsByTheRules()
    {
        // 闲 1+2=3 补 4 得 7；庄 2+3=5，闲第三张 4 → 庄补 1 得 6。
        var r = _rules.CalculateResult(2, 3, 1, 2, playerCard3: 4, bankerCard3: 1);

        Assert.Equal(BaccaratResult.PlayerWin, r.Result);
        Assert.Equal(3, r.PlayerHand.CardPoints.Count);
        Assert.Equal(3, r.BankerHand.CardPoints.Count);
        Assert.Equal("闲7 vs 庄6", r.Description);
        Assert.False(r.IsLuckySix);
    }

    [Fact]
    public void CalculateResult_StandingPlayerDropsThirdCardAndReportsPairs()
    {
        // 闲 3+3=6 停牌，给出的第三张被丢弃；庄 2+2=4 在闲未补牌时补牌。
        var r = _rules.CalculateResult(2, 2, 3, 3, playerCard3: 2, bankerCard3: 3);

        Assert.Equal(new List<int> { 3, 3 }, r.PlayerHand.CardPoints);
        Assert.Equal(new List<int> { 2, 2, 3 }, r.BankerHand.CardPoints);
        Assert.Equal(BaccaratResult.BankerWin, r.Result);
        Assert.True(r.HasPlayerPair);
        Assert.True(r.HasBankerPair);
    }

    [Fact]
    public void CalculateResult_BankerWinningWithSixIsLuckySix()
    {
        // 庄 3+3=6；闲 2+3=5 补 0 仍为 5；闲第三张 0 时庄 6 停牌。
        var r = _rules.CalculateResult(3, 3, 2, 3, playerCard3: 0, bankerCard3: 9);

        Assert.Equal(BaccaratResult.BankerWin, r.Result);
        Assert.True(r.IsLuckySix);
        // The player drew a 0, so the banker with 6 stands, and the offered banker third card 9 is
        // not added.
        Assert.Equal(2, r.BankerHand.CardPoints.Count);
    }

    [Fact]
    public void AnalyzeThirdCardDecision_CoversNaturalDrawAndStand()
    {
        // Banker 4+4=8 is a natural, so the player with 2 does not draw.
        var natural = _rules.AnalyzeThirdCardDecision(4, 4, 1, 1);
        Assert.True(natural.IsNatural);
        Assert.False(natural.PlayerDraws);
        Assert.False(natural.BankerDraws);
        Assert.Equal("庄家天牌(8)，闲家不补牌", natural.PlayerReason);

        // The player with 2 draws. The banker with 6 cannot decide before the player's third card
        // is known, so BankerDraws stays false.
        var playerDraws = _rules.AnalyzeThirdCardDecision(3, 3, 1, 1);
        Assert.True(playerDraws.PlayerDraws);
        Assert.False(playerDraws.BankerDraws);
        Assert.Equal("庄家点数6，待闲家第三张牌后决定", playerDraws.BankerReason);

        // The player stands on 6, so the banker draws on any total of 5 or less, here 4.
        var playerStands = _rules.AnalyzeThirdCardDecision(2, 2, 3, 3);
        Assert.False(playerStands.PlayerDraws);
        Assert.True(playerStands.BankerDraws);
        Assert.Equal("庄家点数4≤5，闲家未补牌，庄家补牌", playerStands.BankerReason);
    }

    /// <summary>
    /// The second argument says the player drew a third card. The rows follow the standard table:
    /// banker 3 draws unless that card is 8, 4 draws on 2–7, 5 on 4–7, 6 on 6–7, and 7 stands.
    /// </summary>
    [Theory]
    [InlineData(6, 6, true)]
    [InlineData(6, 8, false)]
    [InlineData(3, 8, false)]
    [InlineData(3, 7, true)]
    [InlineData(4, 1, false)]
    [InlineData(5, 4, true)]
    [InlineData(7, 6, false)]
    public void BankerDrawsThirdCard_FollowsTheTableAfterAPlayerDraw(int bankerTotal, int playerThird, bool draws)
    {
        Assert.Equal(draws, _rules.BankerDrawsThirdCard(bankerTotal, true, playerThird));
    }

    [Fact]
    public void CalculateAllPossibleOutcomes_EnumeratesBranchesAndSummarizes()
    {
        // Banker 1 and player 2 both draw with unknown cards, which gives 10 × 10 = 100 outcomes.
        // Banker 4+5=9 is a natural, which leaves only one outcome.
        Assert.Equal(100, _rules.CalculateAllPossibleOutcomes(0, 1, 0, 2).Count);
        Assert.Single(_rules.CalculateAllPossibleOutcomes(4, 5, 0, 2));

        // 庄 6 只在闲第三张为 6、7 时补牌：8 + 2 × 10 = 28 种。
        var outcomes = _rules.CalculateAllPossibleOutcomes(3, 3, 1, 1);
        var summary = _rules.SummarizeOutcomes(outcomes, 3, 3, 1, 1);

        // The 28 outcomes split as 7 banker wins, 3 ties and 18 player wins. Both initial hands
        // are 1,1, so both pair flags are set.
        Assert.Equal(28, summary.Total);
        Assert.Equal(7, summary.BankerWins);
        Assert.Equal(3, summary.Ties);
        Assert.Equal(18, summary.PlayerWins);
        Assert.Equal(6, summary.LuckySixCount);
        Assert.True(summary.HasBankerPair);
        Assert.True(summary.HasPlayerPair);
    }

    [Fact]
    public void CalculateWithKnownThirdCards_UsesKnownCardsOrEnumerates()
    {
        // Player 2 draws the known 3 for 5. Banker 1 draws the known 5 for 6 and wins, which is
        // lucky six.
        var exact = Assert.Single(_rules.CalculateWithKnownThirdCards(1, 0, 2, 0, 3, 5));
        Assert.Equal(5, exact.PlayerTotal);
        Assert.Equal(6, exact.BankerTotal);
        Assert.True(exact.IsLuckySix);
        Assert.True(exact.BankerDrewThird);

        // With the banker's third card unknown, there is one outcome for each card value 0 through
        // 9, in order.
        var bankerUnknown = _rules.CalculateWithKnownThirdCards(1, 0, 2, 0, 3, null);
        Assert.Equal(Enumerable.Range(0, 10), bankerUnknown.Select(o => o.BankerThirdCard));

        // 双方都停牌：给出的庄第三张不用，只有一个结局。
        var standing = Assert.Single(_rules.CalculateWithKnownThirdCards(3, 4, 3, 3, null, 2));
        // Player 3+3=6 and banker 3+4=7 both stand, so the given banker card is ignored and -1
        // marks that no third card was drawn. Banker 7 beats player 6.
        Assert.Equal(-1, standing.BankerThirdCard);
        Assert.Equal(BaccaratResult.BankerWin, standing.Result);
    }
}
