/*
 * Holds one bead-road cell's outcome, its two pair flags and optional display text.
 */
namespace BaccaratScoreboard.Core.Models
{
    /// <summary>
    /// 路珠图单个格子的数据
    /// </summary>
    public class BeadRoadCell
    {
        public ResultType Result { get; set; }
        public bool BankerPair { get; set; }
        public bool PlayerPair { get; set; }
        public string? Text { get; set; }
    }
}
