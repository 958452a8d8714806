/*
 * Describes one big-road cell: its grid position, outcome, tie count, pair and lucky-six markers,
 * and whether the slot is occupied.
 */
namespace BaccaratScoreboard.Core.Models
{
    /// <summary>
    /// 大路图中单个格子的数据
    /// </summary>
    public class BigRoadEntry
    {
        public ResultType Result { get; set; }
        public int Row { get; set; }
        public int Col { get; set; }
        public int TieCount { get; set; }
        public bool HasBankerPair { get; set; }
        public bool HasPlayerPair { get; set; }
        public bool HasLuckySix { get; set; }
        public bool IsOccupied { get; set; }
    }
}
