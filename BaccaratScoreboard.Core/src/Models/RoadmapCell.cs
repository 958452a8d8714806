/*
 * Grid cell for the roadmap holding position, symbol type, tie count, markers and text; both
 * constructors leave the other fields at their defaults.
 */
namespace BaccaratScoreboard.Core.Models
{
    /// <summary>
    /// 珠盘图中每个格子的数据模型
    /// </summary>
    public class RoadmapCell
    {
        public int Row { get; set; }
        public int Col { get; set; }
        public CellType CellType { get; set; }
        public int TieCount { get; set; }
        public bool HasBankerPair { get; set; }
        public bool HasPlayerPair { get; set; }
        public bool HasLuckySix { get; set; }
        public string? Text { get; set; }

        public RoadmapCell()
        {
            CellType = CellType.Empty;
        }

        /// <summary>
        /// The tie count stays 0, every marker flag stays false and Text stays null.
        /// </summary>
        public RoadmapCell(int row, int col, CellType cellType)
        {
            Row = row;
            Col = col;
            CellType = cellType;
        }
    }
}
