/*
 * Works out what each chosen bet wins or loses across a list of possible outcomes. Every chosen
 * bet gets the same stake, unitBet × units, and NetOf gives its net for one outcome.
 * CalculateBetLines reports each bet separately, averaged over the outcomes. CalculatePortfolio
 * instead adds up all bets within each outcome and then takes the best, worst and mean of those
 * sums. CalculateSimpleSummary turns the portfolio's mean into a display text. Pair bets read the
 * ResultSummary flags rather than the outcome, so they win or lose alike in every outcome.
 */
using BaccaratCalculator.Core.Models;

namespace BaccaratCalculator.Core;

/// <summary>
/// 按赔率表计算投注输赢：庄 1:1（庄 6 点赢 1:2），闲 1:1，和局时庄闲退回；和 8:1；庄对/闲对 11:1；
/// 幸运六 两张牌 12:1、三张牌 20:1。
/// </summary>
public class BetPayoutCalculator
{
    /// <summary>
    /// Sorts each outcome by the sign of its net into win, lose or push, and reports the mean net
    /// rather than the sum. Example with a stake of 10 on 庄 over three outcomes (banker win at 7,
    /// player win, tie): the nets are 10, -10 and 0, giving one win, one loss, one push and a Net
    /// of 0. With no outcomes every count is 0 and Net is 0.
    /// </summary>
    public List<BetLine> CalculateBetLines(
        ResultSummary summary,
        List<PossibleOutcome> outcomes,
        decimal unitBet,
        int units,
        bool betBanker,
        bool betPlayer,
        bool betTie,
        bool betBankerPair,
        bool betPlayerPair,
        bool betLuckySix)
    {
        // This is the stake for each bet, not the total: two chosen bets at a unit of 5 and 2
        // units put 10 on each.
        var stake = unitBet * units;
        var lines = new List<BetLine>();
        foreach (var bet in ChosenBets(betBanker, betPlayer, betTie, betBankerPair, betPlayerPair, betLuckySix))
        {
            // NetOf pays 庄 only half the stake when the banker wins with 6, so a stake of 10 gives
            // +5. 幸运六 pays 20× when the banker drew a third card and 12× otherwise, so the same
            // stake gives +200 or +120.
            var nets = outcomes.Select(o => NetOf(bet, o, summary, stake)).ToList();
            lines.Add(new BetLine
            {
                Name = BetNames[bet],
                Stake = stake,
                WinCount = nets.Count(n => n > 0),
                LoseCount = nets.Count(n => n < 0),
                PushCount = nets.Count(n => n == 0),
                Net = nets.Count == 0 ? 0 : nets.Average(),
            });
        }
        return lines;
    }

    /// <summary>
    /// Nets are added across bets within each outcome before taking the extremes, so bets can
    /// offset each other. Example with 10 each on 庄 and 和: a banker win at 7 gives 10 - 10 = 0 and
    /// a tie gives 0 + 80 = 80. That makes BestNet 80, WorstNet 0 and AverageNet 40, while
    /// TotalStake is 20. With no outcomes the three nets are 0; with no bets every total is 0.
    /// </summary>
    public BetPortfolio CalculatePortfolio(
        List<PossibleOutcome> outcomes,
        ResultSummary summary,
        decimal unitBet,
        int units,
        bool betBanker,
        bool betPlayer,
        bool betTie,
        bool betBankerPair,
        bool betPlayerPair,
        bool betLuckySix)
    {
        var stake = unitBet * units;
        var bets = ChosenBets(betBanker, betPlayer, betTie, betBankerPair, betPlayerPair, betLuckySix).ToList();
        // The bets are collected into a list first because they are summed once per outcome and
        // also counted for TotalStake.
        var totals = outcomes.Select(o => bets.Sum(b => NetOf(b, o, summary, stake))).ToList();
        return new BetPortfolio
        {
            TotalStake = stake * bets.Count,
            BestNet = totals.Count == 0 ? 0 : totals.Max(),
            WorstNet = totals.Count == 0 ? 0 : totals.Min(),
            AverageNet = totals.Count == 0 ? 0 : totals.Average(),
        };
    }

    /// <summary>
    /// Reads only AverageNet from the portfolio. A net of exactly 0 takes the winning wording ("净赢
    /// 0"). The 0.## format keeps at most two decimals.
    /// </summary>
    public BetSimpleSummary CalculateSimpleSummary(
        List<PossibleOutcome> outcomes,
        ResultSummary summary,
        decimal unitBet,
        int units,
        bool betBanker,
        bool betPlayer,
        bool betTie,
        bool betBankerPair,
        bool betPlayerPair,
        bool betLuckySix)
    {
        var portfolio = CalculatePortfolio(outcomes, summary, unitBet, units,
            betBanker, betPlayer, betTie, betBankerPair, betPlayerPair, betLuckySix);
        var net = portfolio.AverageNet;
        return new BetSimpleSummary
        {
            TotalStake = portfolio.TotalStake,
            Net = net,
            Text = net >= 0
                ? $"投注 {portfolio.TotalStake:0.##}，净赢 {net:0.##}"
                : $"投注 {portfolio.TotalStake:0.##}，净输 {-net:0.##}",
        };
    }

    private enum Bet { Banker, Player, Tie, BankerPair, PlayerPair, LuckySix }

    private static readonly Dictionary<Bet, string> BetNames = new()
    {
        [Bet.Banker] = "庄",
        [Bet.Player] = "闲",
        [Bet.Tie] = "和",
        [Bet.BankerPair] = "庄对",
        [Bet.PlayerPair] = "闲对",
        [Bet.LuckySix] = "幸运六",
    };

    /// <summary>
    /// Yields the bets in this fixed order whatever order the flags are given in, so BetLines
    /// always follow 庄, 闲, 和, 庄对, 闲对, 幸运六.
    /// </summary>
    private static IEnumerable<Bet> ChosenBets(bool banker, bool player, bool tie, bool bankerPair, bool playerPair, bool luckySix)
    {
        if (banker) yield return Bet.Banker;
        if (player) yield return Bet.Player;
        if (tie) yield return Bet.Tie;
        if (bankerPair) yield return Bet.BankerPair;
        if (playerPair) yield return Bet.PlayerPair;
        if (luckySix) yield return Bet.LuckySix;
    }

    /// <summary>一个投注项在一个结局下的净输赢：赢为正，输为负，退回为 0。</summary>
    private static decimal NetOf(Bet bet, PossibleOutcome o, ResultSummary summary, decimal stake) => bet switch
    {
        Bet.Banker => o.Result switch
        {
            BaccaratResult.BankerWin => o.IsLuckySix ? stake / 2 : stake,
            BaccaratResult.Tie => 0,
            _ => -stake,
        },
        Bet.Player => o.Result switch
        {
            BaccaratResult.PlayerWin => stake,
            BaccaratResult.Tie => 0,
            _ => -stake,
        },
        Bet.Tie => o.Result == BaccaratResult.Tie ? stake * 8 : -stake,
        Bet.BankerPair => summary.HasBankerPair ? stake * 11 : -stake,
        Bet.PlayerPair => summary.HasPlayerPair ? stake * 11 : -stake,
        _ => o.IsLuckySix ? stake * (o.BankerDrewThird ? 20 : 12) : -stake,
    };
}
