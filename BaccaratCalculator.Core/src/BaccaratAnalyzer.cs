/*
 * Analyzes one baccarat round, given either dealt cards or final hand totals, and returns a result
 * with exactly one outcome. Point and outcome rules come from the rules engine, and money figures
 * come from the payout calculator. AnalyzeRound resolves the outcome and fills in the totals, pair
 * flags and summary. Only when the bet options report a bet does it add bet lines, a portfolio and
 * a simple summary, all built from that same outcome and summary. AnalyzeHandTotals wraps its
 * totals in an input marked to use final totals and takes the same path.
 */
using System.Linq;
using BaccaratCalculator.Core.Models;

namespace BaccaratCalculator.Core;

public class BaccaratAnalyzer
{
    public BaccaratRulesEngine Rules { get; }
    public BetPayoutCalculator Payout { get; }

    public BaccaratAnalyzer()
        : this(new BaccaratRulesEngine(), new BetPayoutCalculator())
    {
    }

    /// <summary>
    /// Both collaborators are stored as given and shared by every analysis this instance runs.
    /// </summary>
    public BaccaratAnalyzer(BaccaratRulesEngine rules, BetPayoutCalculator payout)
    {
        Rules = rules;
        Payout = payout;
    }

    public BaccaratAnalysisResult AnalyzeRound(BaccaratRoundInput input, BetOptions? betOptions = null)
    {
        var mainOutcome = Rules.ResolveFromDealtCards(input);
        // The third-card decision is not derived here: the draw flags copy whether the input holds
        // a third card, and IsNatural stays false. The initial totals always come from the first
        // two cards of each side. A non-null pair override takes precedence over the card check.
        var analysis = new BaccaratAnalysisResult
        {
            Decision = new ThirdCardDecision
            {
                PlayerReason = "按已发牌面合计，不判定补牌",
                BankerReason = "按已发牌面合计，不判定补牌",
                PlayerDraws = input.HasPlayerCard3,
                BankerDraws = input.HasBankerCard3,
                IsNatural = false,
            },
            PlayerInitialTotal = Rules.CalculatePoints([input.PlayerCard1, input.PlayerCard2]),
            BankerInitialTotal = Rules.CalculatePoints([input.BankerCard1, input.BankerCard2]),
            PlayerTotal = mainOutcome.PlayerTotal,
            BankerTotal = mainOutcome.BankerTotal,
            HasBankerPair = input.HasBankerPairOverride ?? Rules.HasPair(input.BankerCard1, input.BankerCard2),
            HasPlayerPair = input.HasPlayerPairOverride ?? Rules.HasPair(input.PlayerCard1, input.PlayerCard2),
            Outcomes = [mainOutcome],
            Summary = Rules.SummarizeOutcomes(
                [mainOutcome],
                input.BankerCard1,
                input.BankerCard2,
                input.PlayerCard1,
                input.PlayerCard2),
            OutcomeGroups = [],
        };

        // A null options object, or one with no bet set, leaves the bet fields unassigned.
        if (betOptions?.HasAnyBet ?? false)
        {
            ApplyBetCalculation(analysis, betOptions);
        }

        return analysis;
    }

    /// <summary>
    /// Passing null means no bet figures are ever calculated through this overload.
    /// </summary>
    public BaccaratAnalysisResult AnalyzeRound(BaccaratRoundInput input)
    {
        return AnalyzeRound(input, null);
    }

    public BaccaratAnalysisResult AnalyzeHandTotals(
        int playerHandTotal,
        int bankerHandTotal,
        bool bankerHasThirdCard = false,
        bool? hasBankerPair = null,
        bool? hasPlayerPair = null,
        BetOptions? betOptions = null)
    {
        // Card fields stay unset, so a pair flag comes from the card check only when its override
        // is null.
        var input = new BaccaratRoundInput
        {
            UseFinalHandTotals = true,
            PlayerHandTotal = playerHandTotal,
            BankerHandTotal = bankerHandTotal,
            HasBankerCard3 = bankerHasThirdCard,
            HasBankerPairOverride = hasBankerPair,
            HasPlayerPairOverride = hasPlayerPair,
        };

        return AnalyzeRound(input, betOptions);
    }

    /// <summary>
    /// The three payout calls get the same outcomes, summary and bet settings. CalculateBetLines
    /// takes the summary before the outcomes, while the other two take the outcomes first.
    /// </summary>
    private void ApplyBetCalculation(BaccaratAnalysisResult analysis, BetOptions betOptions)
    {
        var outcomes = analysis.Outcomes;
        analysis.BetLines = Payout.CalculateBetLines(
            analysis.Summary,
            outcomes,
            betOptions.UnitBet,
            betOptions.Units,
            betOptions.BetBanker,
            betOptions.BetPlayer,
            betOptions.BetTie,
            betOptions.BetBankerPair,
            betOptions.BetPlayerPair,
            betOptions.BetLuckySix).ToList();
        analysis.BetPortfolio = Payout.CalculatePortfolio(
            outcomes,
            analysis.Summary,
            betOptions.UnitBet,
            betOptions.Units,
            betOptions.BetBanker,
            betOptions.BetPlayer,
            betOptions.BetTie,
            betOptions.BetBankerPair,
            betOptions.BetPlayerPair,
            betOptions.BetLuckySix);
        analysis.BetSimpleSummary = Payout.CalculateSimpleSummary(
            outcomes,
            analysis.Summary,
            betOptions.UnitBet,
            betOptions.Units,
            betOptions.BetBanker,
            betOptions.BetPlayer,
            betOptions.BetTie,
            betOptions.BetBankerPair,
            betOptions.BetPlayerPair,
            betOptions.BetLuckySix);
    }
}
