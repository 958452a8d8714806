/*
 * One way the round can end, with each side's third card and totals. BetPayoutCalculator reads
 * Result, IsLuckySix and BankerDrewThird from it.
 */
namespace BaccaratCalculator.Core.Models;

/// <summary>
/// 一种可能的结局；第三张牌为 -1 表示未补牌。
/// </summary>
public class PossibleOutcome
{
    public int PlayerThirdCard { get; set; }
    public int BankerThirdCard { get; set; }
    public int PlayerTotal { get; set; }
    public int BankerTotal { get; set; }
    public BaccaratResult Result { get; set; }
    public bool PlayerDrewThird { get; set; }
    /// <summary>
    /// Decides whether a winning 幸运六 pays 20× (banker drew a third card) or 12×.
    /// </summary>
    public bool BankerDrewThird { get; set; }

    /// <summary>庄以 6 点赢（与 BaccaratRulesEngine.IsLuckySix 同一规则）。</summary>
    public bool IsLuckySix => Result == BaccaratResult.BankerWin && BankerTotal == 6;
}
