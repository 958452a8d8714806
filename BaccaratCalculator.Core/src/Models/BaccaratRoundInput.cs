/*
 * Passes one round to the analyser. It holds each side's card points, flags for the third cards
 * (or final totals instead), and optional pair flags that replace detection by points.
 */
namespace BaccaratCalculator.Core.Models;

/// <summary>
/// 一局的输入：发出的牌点（10/J/Q/K 记 0），或 UseFinalHandTotals 时直接给出两边最终点数。
/// </summary>
public class BaccaratRoundInput
{
    public int PlayerCard1 { get; set; }
    public int PlayerCard2 { get; set; }
    public int PlayerCard3 { get; set; }
    public int BankerCard1 { get; set; }
    public int BankerCard2 { get; set; }
    public int BankerCard3 { get; set; }
    /// <summary>
    /// BaccaratSettlementService sets this flag to false, with the third card point at 0, when a
    /// side has only two cards.
    /// </summary>
    public bool HasPlayerCard3 { get; set; }
    public bool HasBankerCard3 { get; set; }

    public bool UseFinalHandTotals { get; set; }
    public int PlayerHandTotal { get; set; }
    public int BankerHandTotal { get; set; }

    /// <summary>null：按前两张牌点判断对子。</summary>
    public bool? HasBankerPairOverride { get; set; }
    public bool? HasPlayerPairOverride { get; set; }
}
