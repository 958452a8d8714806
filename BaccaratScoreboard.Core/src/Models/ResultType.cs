/*
 * Outcome of a hand; Banker is 0, so it is the default value.
 */
namespace BaccaratScoreboard.Core.Models
{
    public enum ResultType
    {
        Banker = 0,
        Player = 1,
        Tie = 2
    }
}
