/*
 * A finished round: the card points of each hand, the winner, the pair and lucky-six flags, and a
 * text description.
 */
namespace BaccaratCalculator.Core.Models;

public class RoundResult
{
    /// <summary>
    /// The hands are get-only, so callers fill them through CardPoints rather than replacing them.
    /// </summary>
    public BaccaratHand PlayerHand { get; } = new();
    public BaccaratHand BankerHand { get; } = new();
    public BaccaratResult Result { get; set; }
    public bool HasBankerPair { get; set; }
    public bool HasPlayerPair { get; set; }
    public bool IsLuckySix { get; set; }
    public string Description { get; set; } = "";
}

public class BaccaratHand
{
    public List<int> CardPoints { get; set; } = new();
}
