/*
 * Counts by result type plus the round's pair flags; BetPayoutCalculator settles pair bets on
 * these flags for every outcome alike.
 */
namespace BaccaratCalculator.Core.Models;

public class ResultSummary
{
    public int Total { get; set; }
    public int BankerWins { get; set; }
    public int PlayerWins { get; set; }
    public int Ties { get; set; }
    public int LuckySixCount { get; set; }
    public bool HasBankerPair { get; set; }
    public bool HasPlayerPair { get; set; }
}
