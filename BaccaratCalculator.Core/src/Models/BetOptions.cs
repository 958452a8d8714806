/*
 * The bet choices for one round; the six flags match the six bet flags that BetPayoutCalculator
 * takes.
 */
namespace BaccaratCalculator.Core.Models;

/// <summary>
/// 每个选中的投注项下注 UnitBet × Units。
/// </summary>
public class BetOptions
{
    public decimal UnitBet { get; set; }
    public int Units { get; set; } = 1;
    public bool BetBanker { get; set; }
    public bool BetPlayer { get; set; }
    public bool BetTie { get; set; }
    public bool BetBankerPair { get; set; }
    public bool BetPlayerPair { get; set; }
    public bool BetLuckySix { get; set; }

    /// <summary>
    /// True when at least one of the six flags is set. Units starts at 1, so only UnitBet has to be
    /// given.
    /// </summary>
    public bool HasAnyBet => BetBanker || BetPlayer || BetTie || BetBankerPair || BetPlayerPair || BetLuckySix;
}
