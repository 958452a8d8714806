/*
 * Result shapes from BetPayoutCalculator: one BetLine per chosen bet, one BetPortfolio over all
 * the chosen bets together, and one BetSimpleSummary holding its display text.
 */
namespace BaccaratCalculator.Core.Models;

/// <summary>单个投注项在各结局下的输赢。</summary>
public class BetLine
{
    public string Name { get; set; } = "";
    public decimal Stake { get; set; }
    public int WinCount { get; set; }
    public int LoseCount { get; set; }
    /// <summary>
    /// WinCount, LoseCount and PushCount add up to the number of outcomes that were evaluated.
    /// </summary>
    public int PushCount { get; set; }
    /// <summary>各结局净输赢的平均值。</summary>
    public decimal Net { get; set; }
}

/// <summary>全部投注项合计，在各结局下的最好、最差与平均净输赢。</summary>
public class BetPortfolio
{
    /// <summary>
    /// The per-bet stake times the number of chosen bets.
    /// </summary>
    public decimal TotalStake { get; set; }
    public decimal BestNet { get; set; }
    public decimal WorstNet { get; set; }
    public decimal AverageNet { get; set; }
}

public class BetSimpleSummary
{
    public decimal TotalStake { get; set; }
    public decimal Net { get; set; }
    public string Text { get; set; } = "";
}
