/*
 * The final result of a round: banker win, player win or tie.
 */
namespace BaccaratCalculator.Core.Models;

public enum BaccaratResult
{
    BankerWin,
    PlayerWin,
    Tie
}
