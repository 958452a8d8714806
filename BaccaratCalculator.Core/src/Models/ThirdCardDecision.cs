/*
 * Whether each side draws a third card and the text reason why, plus whether the round ended on a
 * natural.
 */
namespace BaccaratCalculator.Core.Models;

public class ThirdCardDecision
{
    public bool PlayerDraws { get; set; }
    public string PlayerReason { get; set; } = "";
    public bool BankerDraws { get; set; }
    public string BankerReason { get; set; } = "";
    public bool IsNatural { get; set; }
}
