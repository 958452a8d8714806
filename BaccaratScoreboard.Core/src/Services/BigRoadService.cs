/*
 * Builds the big road as a 6-by-70 grid of entries plus one entry list per streak of the same
 * winner, both rebuilt by each Calculate call and exposed through Grid and Columns. Calculate
 * first folds ties into the result before them. It then walks the folded results, opening a new
 * streak whenever the winner changes and moving down otherwise. GetNextColumnStart picks where a
 * new streak begins and FindPosition picks the actual cell. GetCells reads the grid back for
 * drawing; until Calculate has run, the grid is empty and it returns no cells.
 */
using System.Collections.Generic;
using System.Linq;
using BaccaratScoreboard.Core.Models;

namespace BaccaratScoreboard.Core.Services;

/// <summary>
/// 大路计算服务 - 核心算法
/// 
/// 规则：
/// 1. 庄(B)和闲(P)赢，在对应列从上往下排
/// 2. 相同赢法连续时，填同一列（从上往下）
/// 3. 列顶碰到底或碰到下一列对象时，换列
/// 4. 换列规则：本应放在下一列时，如果该格被占，则向右寻找空位
/// 5. 遇和(T)：标记在上一格，若首局为和则记在第一个下子位置
/// </summary>
public class BigRoadService
{
    public const int MaxRows = 6;  // 6行上限
    public const int MaxCols = 70; // 列数上限

    /// <summary>
    /// Indexed [row, col]; a null slot is an empty cell.
    /// </summary>
    private BigRoadEntry[,] _grid;
    /// <summary>
    /// One list per streak, in order. Entries pushed right by the bottom edge stay in their
    /// streak's list, so a list's Count is the streak length, not the height of one grid column.
    /// </summary>
    private List<List<BigRoadEntry>> _columns;

    public BigRoadEntry[,] Grid => _grid;
    public List<List<BigRoadEntry>> Columns => _columns;

    public BigRoadService()
    {
        _grid = new BigRoadEntry[MaxRows, MaxCols];
        _columns = new List<List<BigRoadEntry>>();
    }

    /// <summary>
    /// 计算大路数据
    /// </summary>
    public void Calculate(List<GameResult> results)
    {
        // Both containers are replaced, so references taken earlier from Grid or Columns keep the
        // old layout.
        _grid = new BigRoadEntry[MaxRows, MaxCols];
        _columns = new List<List<BigRoadEntry>>();

        if (results == null || results.Count == 0)
            return;

        // 第一步：预处理 - 将连续和合并
        var processed = new List<ProcessedResult>();
        foreach (var result in results)
        {
            if (result.Result == ResultType.Tie)
            {
                // 和：加到上一个非和结果上
                if (processed.Count > 0)
                {
                    // A tie adds to the last folded entry. When that entry is the leading tie-only
                    // one, its count grows instead, so T,T,B ends as one Banker entry with
                    // TieCount 2.
                    processed[^1].TieCount++;
                }
                else
                {
                    // 首局就是和，先标记为和，等后面遇到非和
                    processed.Add(new ProcessedResult 
                    { 
                        Result = ResultType.Tie, 
                        TieCount = 1,
                        IsOnlyTie = true
                    });
                }
            }
            else
            {
                // 如果前一个是只有和，需要合并
                if (processed.Count > 0 && processed.Last().IsOnlyTie)
                {
                    // The leading tie-only entry is replaced by the first winner, which inherits
                    // its tie count. IsOnlyTie stays false on the replacement, so it is placed on
                    // the grid.
                    var tieEntry = processed.Last();
                    processed.Remove(tieEntry);
                    processed.Add(new ProcessedResult
                    {
                        Result = result.Result,
                        TieCount = tieEntry.TieCount,
                        BankerPair = result.BankerPair,
                        PlayerPair = result.PlayerPair,
                        LuckySix = result.LuckySix
                    });
                }
                else
                {
                    processed.Add(new ProcessedResult
                    {
                        Result = result.Result,
                        BankerPair = result.BankerPair,
                        PlayerPair = result.PlayerPair,
                        LuckySix = result.LuckySix
                    });
                }
            }

            // 标记对子
            if (result.Result != ResultType.Tie && processed.Count > 0)
            {
                var last = processed.Last();
                if (result.BankerPair) last.BankerPair = true;
                if (result.PlayerPair) last.PlayerPair = true;
                if (result.LuckySix) last.LuckySix = true;
            }
        }

        // 第二步：根据规则填充网格
        int currentCol = 0;
        int currentRow = 0;
        ResultType? prevResult = null;
        List<BigRoadEntry>? currentColumn = null;

        // If every result is a tie, the only folded entry is tie-only and is skipped here, leaving
        // the grid and Columns empty.
        foreach (var pr in processed)
        {
            // 跳过只有和但未被消除的罕见情况
            if (pr.IsOnlyTie) continue;

            // 判断是否需要换列
            if (prevResult != pr.Result)
            {
                // 换列时的特殊处理
                if (prevResult != null)
                {
                    // 检查是否需要新列
                    currentCol = GetNextColumnStart(currentCol, _columns);
                }
                // A new streak restarts at the top row. On the first streak prevResult is null, so
                // the column stays 0.
                currentRow = 0;
                currentColumn = new List<BigRoadEntry>();
                _columns.Add(currentColumn);
            }
            else
            {
                // 同列向下
                currentRow++;
            }

            // 寻找放置位置
            var position = FindPosition(currentRow, currentCol);
            // 超出范围：位置被夹到已占的最后一列
            if (_grid[position.row, position.col] != null) break;

            var entry = new BigRoadEntry
            {
                Result = pr.Result,
                Row = position.row,
                Col = position.col,
                TieCount = pr.TieCount,
                HasBankerPair = pr.BankerPair,
                HasPlayerPair = pr.PlayerPair,
                HasLuckySix = pr.LuckySix,
                IsOccupied = true
            };

            _grid[position.row, position.col] = entry;
            currentColumn.Add(entry);

            prevResult = pr.Result;
            // Tracking the placed cell matters after a turn. In a streak of eight, results 1-6
            // fill rows 0-5 of column 0. Result 7 asks for row 6 and lands at (5,1), and result 8
            // asks for row 6 from column 1 and lands at (5,2).
            currentRow = position.row;
            currentCol = position.col;
        }
    }

    /// <summary>
    /// 获取可用的列号
    /// </summary>
    private int GetNextColumnStart(int lastCol, List<List<BigRoadEntry>> columns)
    {
        // Returns one past the rightmost column used by the latest streak, so a streak that tailed
        // out to column 2 makes the next streak start at column 3. lastCol + 1 is used only when
        // that streak has no placed entry.
        if (columns.Count == 0) return 0;

        var lastColumn = columns.Last();
        if (lastColumn.Count == 0) return lastCol + 1;

        // 新列放在上一列最右侧位置的右边
        return lastColumn.Max(e => e.Col) + 1;
    }

    /// <summary>
    /// 查找放置位置
    /// 
    /// 竖直路碰底部自动换右：列顶碰到底或碰到下一列对象时，自动换到右侧继续下子
    /// 目标格被占时，向右寻找空位
    /// </summary>
    private (int row, int col) FindPosition(int targetRow, int startCol)
    {
        // A row past the bottom is pulled back to the last row and moved one column right. If the
        // target cell is taken, the search steps up one row and right one column, then keeps
        // moving right past taken cells.
        int row = targetRow;
        int col = startCol;

        // 边界检查：碰到底部时在最后一行向右
        if (row >= MaxRows) { row = MaxRows - 1; col++; }

        // 检查目标位置是否被占
        if (row < MaxRows && col < MaxCols && _grid[row, col] != null && _grid[row, col].IsOccupied)
        {
            // 碰到下边或碰到占用格：换右
            row--; // 回到这一列的上一个位置
            // From a taken target such as (3,4), the scan starts at (2,5).
            col++;
            
            // 在右侧找空位
            while (col < MaxCols && _grid[row, col] != null && _grid[row, col].IsOccupied)
            {
                col++;
            }
        }
        else if (row > 0 && row < MaxRows && col < MaxCols)
        {
            if (_grid[row, col] != null && _grid[row, col].IsOccupied)
            {
                // 当前目标位置已被占用
                while (col < MaxCols && _grid[row, col] != null && _grid[row, col].IsOccupied)
                {
                    col++;
                }
            }
        }

        // 确保返回的坐标在有效范围内
        if (col >= MaxCols) col = MaxCols - 1;
        // Coordinates are clamped into the grid, so a search that runs off the right edge returns
        // column 69, and Calculate stops when that cell is already taken.
        if (row >= MaxRows) row = MaxRows - 1;
        if (row < 0) row = 0;

        return (row, col);
    }

    /// <summary>
    /// 获取大路中的所有坐标（用于绘制）
    /// </summary>
    public List<RoadmapCell> GetCells()
    {
        var cells = new List<RoadmapCell>();
        // Scans row by row, so cells come out ordered by row then column, not by game order.
        // Entries placed by Calculate never hold a tie, and anything not Banker is drawn as a
        // Player win.
        for (int r = 0; r < MaxRows; r++)
        {
            for (int c = 0; c < MaxCols; c++)
            {
                var entry = _grid[r, c];
                if (entry != null && entry.IsOccupied)
                {
                    var cell = new RoadmapCell
                    {
                        Row = r,
                        Col = c,
                        CellType = entry.Result == ResultType.Banker 
                            ? CellType.BankerWin 
                            : CellType.PlayerWin,
                        TieCount = entry.TieCount,
                        HasBankerPair = entry.HasBankerPair,
                        HasPlayerPair = entry.HasPlayerPair,
                        HasLuckySix = entry.HasLuckySix
                    };
                    cells.Add(cell);
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// One folded result: a winner with the ties that followed it. While IsOnlyTie is set, it holds
    /// the ties seen before any winner.
    /// </summary>
    private class ProcessedResult
    {
        public ResultType Result { get; set; }
        public int TieCount { get; set; }
        public bool BankerPair { get; set; }
        public bool PlayerPair { get; set; }
        public bool LuckySix { get; set; }
        public bool IsOnlyTie { get; set; }
    }
}
