/*
 * Computes the three derived roads and the three-star road. The derived roads share
 * CalculateDerivedRoad, which walks big-road streak lists and turns each cell, from a starting
 * point on, into a red or blue mark. Each mark comes from comparing streak lengths 1, 2 or 3
 * columns back, and LayoutDerivedRoad places the marks on a 6-by-70 grid. PredictDerived applies
 * the same two comparisons to a copy of the columns with one more result appended, giving the
 * colour the next mark would get. The three-star road is built straight from game results, with
 * ties folded in.
 */
using System.Collections.Generic;
using System.Linq;
using BaccaratScoreboard.Core.Models;

namespace BaccaratScoreboard.Core.Services;

/// <summary>
/// 三个子路计算服务（大眼仔路、小路、卡仔路）
/// </summary>
public class DerivedRoadService
{
    public const int MaxRows = 6;
    public const int MaxCols = 70;

    /// <summary>
    /// 计算大眼仔路
    /// 规则：比较大路中列与列的长度关系
    /// 从大路第二列第二行起比较，与前1列比较
    /// </summary>
    public List<RoadmapCell> CalculateBigEyeRoad(List<List<BigRoadEntry>> bigRoadColumns)
    {
        // Offset 1 compares each streak with the one just before it. With column lengths [3,2],
        // the only mark is red, from column 1's second entry, because column 0 also has a second
        // entry.
        return CalculateDerivedRoad(bigRoadColumns, 1, CellType.RedHollow, CellType.BlueHollow);
    }

    /// <summary>
    /// 计算小路
    /// 规则：比较大路中列与列的长度关系
    /// 与前2列比较
    /// </summary>
    public List<RoadmapCell> CalculateSmallRoad(List<List<BigRoadEntry>> bigRoadColumns)
    {
        return CalculateDerivedRoad(bigRoadColumns, 2, CellType.RedSolid, CellType.BlueSolid);
    }

    /// <summary>
    /// 计算卡仔路
    /// 规则：比较大路中列与列的长度关系
    /// 与前3列比较
    /// </summary>
    public List<RoadmapCell> CalculateCockroachRoad(List<List<BigRoadEntry>> bigRoadColumns)
    {
        return CalculateDerivedRoad(bigRoadColumns, 3, CellType.RedSlash, CellType.BlueSlash);
    }

    /// <summary>
    /// 计算三星路
    /// </summary>
    public List<RoadmapCell> CalculateThreeStarRoad(List<GameResult> results)
    {
        var cells = new List<RoadmapCell>();
        if (results == null || results.Count == 0) return cells;

        // Ties are folded as in the big road: added to the previous winner, or held until the
        // first winner.
        var processed = new List<ThreeStarData>();
        int pendingTieCount = 0;
        foreach (var result in results)
        {
            if (result.Result == ResultType.Tie)
            {
                if (processed.Count > 0)
                {
                    processed[processed.Count - 1].TieCount++;
                }
                else
                {
                    pendingTieCount++;
                }
            }
            else
            {
                processed.Add(new ThreeStarData
                {
                    Result = result.Result,
                    BankerPair = result.BankerPair,
                    PlayerPair = result.PlayerPair,
                    TieCount = processed.Count == 0 ? pendingTieCount : 0
                });
            }
        }

        // Input made only of ties yields no cells.
        if (processed.Count == 0 && pendingTieCount > 0)
        {
            return cells;
        }

        for (int i = 0; i < processed.Count; i++)
        {
            var item = processed[i];
            // Three rows per column with no column limit: i = 7 goes to col 2, row 1. Any
            // non-Banker result is drawn as a Player win.
            int col = i / 3;
            int row = i % 3;
            cells.Add(new RoadmapCell
            {
                Row = row,
                Col = col,
                CellType = item.Result == ResultType.Banker ? CellType.BankerWin : CellType.PlayerWin,
                TieCount = item.TieCount,
                HasBankerPair = item.BankerPair,
                HasPlayerPair = item.PlayerPair
            });
        }

        return cells;
    }

    /// <summary>
    /// 大路派生通用算法
    /// 
    /// 算法原理：
    /// 1. 从大路的 offset 列开始，依次比较当前列与 offset 列之前的长度
    /// 2. 如果长度相同则结果为 true (red)，不同则为 false (blue)
    /// 
    /// 示例：大眼仔路比较的是大路第1列和第2列的长度关系
    ///       小路比较的是大路第1列和第3列的长度关系
    /// </summary>
    private List<RoadmapCell> CalculateDerivedRoad(
        List<List<BigRoadEntry>> bigRoadColumns, 
        int offset,
        CellType redType,
        CellType blueType)
    {
        var results = new List<bool>();  // true = 红, false = 蓝

        // With no more columns than offset, nothing can be compared and the road is empty. For the
        // big-eye road, that means fewer than two big-road columns.
        if (bigRoadColumns == null || bigRoadColumns.Count <= offset)
            return new List<RoadmapCell>();

        // 从第offset+1列开始（0-indexed: offset）
        for (int colIdx = 0; colIdx < bigRoadColumns.Count; colIdx++)
        {
            var col = bigRoadColumns[colIdx];

            for (int rowIdx = 0; rowIdx < col.Count; rowIdx++)
            {
                bool shouldCompare = false;
                
                // Columns before offset yield nothing, and column offset itself starts at its
                // second entry. For offset 2, marks start at column 2 row 1, then every cell from
                // column 3 on.
                if (colIdx > offset)
                {
                    // offset 列之后的列，每一格都比较
                    shouldCompare = true;  
                }
                else if (colIdx == offset)
                {
                    // offset 列本身从第二行起比较
                    if (rowIdx > 0)
                    {
                        shouldCompare = true;
                    }
                }

                if (!shouldCompare) continue;

                if (rowIdx == 0)
                {
                    // 当前列第一行 - 比较前面列的长度
                    results.Add(CompareForNewColumn(bigRoadColumns, colIdx, offset));
                }
                else
                {
                    // 当前列同列内 - 对比 offset 列的对应行
                    results.Add(CompareForSameColumn(bigRoadColumns, colIdx, rowIdx, offset));
                }
            }
        }

        return LayoutDerivedRoad(results, redType, blueType);
    }

    /// <summary>
    /// 比较新列的第一格：比较前一列的长度与再往前 offset 列的长度
    /// 规则：两列长度相等 = red
    /// </summary>
    private bool CompareForNewColumn(
        List<List<BigRoadEntry>> columns, 
        int currentColIdx, 
        int offset)
    {
        // Both callers only reach this with currentColIdx > offset, so the indexes below are
        // valid. With offset 1 at column 3, the lengths of columns 2 and 1 are compared: 4 and 4
        // gives red, 4 and 2 gives blue.
        if (currentColIdx <= offset)
            return false;

        int currentColLen = columns[currentColIdx - 1].Count;  // 前一列的长度
        int refColLen = columns[currentColIdx - offset - 1].Count;  // 对比列的长度

        return currentColLen == refColLen;
    }

    /// <summary>
    /// 比较同列后续：查看 offset 列的对应行和上一行
    /// 规则：offset 列对应行有子 = red；对应行无子但上一行有子 = blue；都无子 = red
    /// </summary>
    private bool CompareForSameColumn(
        List<List<BigRoadEntry>> columns, 
        int currentColIdx, 
        int currentRowIdx,
        int offset)
    {
        int refColIdx = currentColIdx - offset;
        if (refColIdx < 0) return false;

        // 比较 offset 列的该行和上一行
        bool currentRowHasItem = columns[refColIdx].Count > currentRowIdx;
        
        if (currentRowHasItem)
            return true;
        
        // offset 列该行不存在，查看上一行是否有子
        bool prevRowHasItem = columns[refColIdx].Count == currentRowIdx; // 因为 Count == currentRowIdx 表示只有前面行
        return !prevRowHasItem;
    }

    /// <summary>
    /// 将 boolean 列表按照大路派生路的布局规则排列到二维网格
    /// 相同颜色从上往下，碰底或被占时转向右侧，颜色改变时换新列
    /// </summary>
    private List<RoadmapCell> LayoutDerivedRoad(List<bool> results, CellType redType, CellType blueType)
    {
        var cells = new List<RoadmapCell>();
        if (results == null || results.Count == 0) return cells;

        // The occupied grid is local, so each call lays out from empty. The first mark that does
        // not fit ends the layout.
        bool[,] occupied = new bool[MaxRows, MaxCols];
        int lastRow = 0;
        int lastCol = 0;
        bool? lastResult = null;
        bool turnedFromDown = false;

        for (int i = 0; i < results.Count; i++)
        {
            bool value = results[i];
            int row, col;

            if (i == 0)
            {
                row = 0;
                col = 0;
                turnedFromDown = false;
            }
            else if (lastResult is not { } prevVal || value != prevVal)
            {
                // 换列：顶部贴边，放在顶部最右已占列的右侧
                int topRightCol = FindTopRightCol(occupied);
                // A colour change always opens on the top row, one past the rightmost taken top
                // cell. That cell is free by construction, so no scan is needed, and col 70
                // triggers the stop below.
                row = 0;
                col = topRightCol + 1;
                turnedFromDown = false;
            }
            else
            {
                if (turnedFromDown)
                {
                    row = lastRow;
                    col = lastCol + 1;
                }
                else
                {
                    row = lastRow + 1;
                    col = lastCol;

                    // Example: seven reds then a blue. The reds fill (0..5,0), and the seventh
                    // asks for row 6, turns, and lands at (5,1). The blue opens at (0,1), because
                    // row 0 is taken only in column 0.
                    if (row >= MaxRows || occupied[row, col])
                    {
                        turnedFromDown = true;
                        row = lastRow;
                        col = lastCol + 1;
                    }
                }
                // Skips taken cells on the same row; col may reach 70, which ends the layout.
                while (col < MaxCols && occupied[row, col])
                {
                    col++;
                }
            }

            if (row >= MaxRows || col >= MaxCols)
                break;

            occupied[row, col] = true;
            lastRow = row;
            lastCol = col;
            lastResult = value;

            cells.Add(new RoadmapCell(row, col, value ? redType : blueType));
        }
        return cells;
    }

    /// <summary>
    /// 找到顶部最右边已占用的列。用于换列时贴着结果数据右侧顶部。
    /// </summary>
    private static int FindTopRightCol(bool[,] occupied)
    {
        // Stays -1 when the top row is empty, so the next column opened is 0.
        int maxCol = -1;
        for (int c = 0; c < MaxCols; c++)
        {
            if (occupied[0, c])
                maxCol = c;
        }
        return maxCol;
    }

    /// <summary>
    /// 计算下一个结果时，大路派生路的链条如何延续？
    /// 用于预测下一局派生路出现的红蓝
    /// </summary>
    public bool? PredictDerived(
        List<List<BigRoadEntry>> bigRoadColumns, 
        ResultType nextResult, 
        int offset)
    {
        // Returns true for red, false for blue, and null when the appended result gets no mark.
        // Offset 1, 2 or 3 matches the big-eye, small or cockroach road.
        if (bigRoadColumns == null || bigRoadColumns.Count == 0)
            return null;

        // 将当前局面模拟加上下一个结果，重新计算大路
        var simulated = SimulateNextResult(bigRoadColumns, nextResult);
        if (simulated == null || simulated.Count <= offset)
            return null;

        int newCol = simulated.Count - 1;
        var currentCol = simulated[newCol];
        int rowIdx = currentCol.Count - 1;

        // Mirrors CalculateDerivedRoad for the appended cell. A new column's first entry is judged
        // by column lengths, except at column offset, which yields no mark; later entries use the
        // same-column rule.
        if (rowIdx == 0)
        {
            // 新列第一个；offset 列本身的第一格不比较，不出子
            if (newCol == offset) return null;
            return CompareForNewColumn(simulated, newCol, offset);
        }
        else
        {
            return CompareForSameColumn(simulated, newCol, rowIdx, offset);
        }
    }

    /// <summary>
    /// 模拟下一个结果后的大路状态
    /// </summary>
    private List<List<BigRoadEntry>> SimulateNextResult(
        List<List<BigRoadEntry>> currentColumns, 
        ResultType nextResult)
    {
        // Each column list is copied so appending leaves the caller's lists unchanged; the entries
        // themselves are shared. New entries carry only Result, since the comparisons read only
        // list lengths.
        var simulated = currentColumns.Select(col => col.ToList()).ToList();

        if (simulated.Count == 0)
        {
            simulated.Add(new List<BigRoadEntry> { new() { Result = nextResult, IsOccupied = true } });
            return simulated;
        }

        var lastCol = simulated.Last();
        var lastResult = lastCol.Last().Result;

        // The same winner as the last streak extends it; any other result opens a new column.
        if (nextResult == lastResult)
        {
            // 同一列继续
            lastCol.Add(new BigRoadEntry { Result = nextResult, IsOccupied = true });
        }
        else
        {
            // 新列
            simulated.Add(new List<BigRoadEntry> { new() { Result = nextResult, IsOccupied = true } });
        }

        return simulated;
    }

    /// <summary>
    /// One folded three-star result; lucky-six is not carried.
    /// </summary>
    private class ThreeStarData
    {
        public ResultType Result { get; set; }
        public int TieCount { get; set; }
        public bool BankerPair { get; set; }
        public bool PlayerPair { get; set; }
    }
}
