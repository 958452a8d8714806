/*
 * Builds the big road as a 6-by-100 grid plus one entry list per run of the same winner, both
 * rebuilt by every Calculate call. PreProcess folds ties onto the preceding result, and Calculate
 * groups the folded results into runs. Each run is laid out down its column, then to the right
 * once it meets the bottom or a taken cell. GetNextCol and IsOccupied read the grid as it fills,
 * so runs must be placed in order. GetCells reads the finished grid back for drawing.
 */
using System.Collections.Generic;
using System.Linq;
using BaccaratScoreboard.Core.Models;

namespace BaccaratScoreboard.Core.Services;

/// <summary>
/// 大路计算服务 - 规则实现
/// 
/// 规则：
/// 1. 庄(B)和闲(P)赢，在对应列从上往下排
/// 2. 相同连续结果填同一列（从上往下）
/// 3. 列顶碰到底或碰到下一列对象时，换列
/// 4. 换列规则：本应放在下一列的位置如果被占则向右寻找空位
/// 5. 遇和(T)标记在上一格，首局为和则记在第一个下子位置
/// </summary>
public class BigRoadServiceV2
{
    public const int MaxRows = 6;
    public const int MaxCols = 100;

    private BigRoadEntry[,] _grid;
    private List<List<BigRoadEntry>> _columns;
    private List<GameResult> _rawResults;

    public BigRoadEntry[,] Grid => _grid;
    public List<List<BigRoadEntry>> Columns => _columns;

    public BigRoadServiceV2()
    {
        _grid = new BigRoadEntry[MaxRows, MaxCols];
        _columns = new List<List<BigRoadEntry>>();
        _rawResults = new List<GameResult>();
    }

    /// <summary>
    /// 计算大路
    /// </summary>
    public void Calculate(List<GameResult> results)
    {
        _grid = new BigRoadEntry[MaxRows, MaxCols];
        _columns = new List<List<BigRoadEntry>>();
        _rawResults = results ?? new List<GameResult>();

        if (_rawResults.Count == 0) return;

        // 预处理：将和计入上一个结果
        var processed = PreProcess(results);

        if (processed.Count == 0) return;

        // 按照连续相同的结果值分组
        var groups = new List<List<BigRoadData>>();
        List<BigRoadData>? currentGroup = null;
        ResultType? lastResult = null;

        // Consecutive equal results share a group: B,B,P,B gives [B,B], [P], [B]. A tie-only entry
        // forms a group of its own.
        foreach (var item in processed)
        {
            if (lastResult == null || item.Result != lastResult.Value)
            {
                currentGroup = new List<BigRoadData>();
                groups.Add(currentGroup);
            }
            currentGroup.Add(item);
            lastResult = item.Result;
        }

        // 第一步：为每组分配大概的位置
        for (int g = 0; g < groups.Count; g++)
        {
            var group = groups[g];
            var column = new List<BigRoadEntry>();

            // 列的起始位置
            int startCol = g == 0 ? 0 : GetNextCol(g);
            
            // 是否已转向右侧
            bool hasTurned = false;
            
            // Once a run has turned right it never comes back down. Each later entry of the run
            // goes one column right on the same row, still skipping taken cells.
            for (int i = 0; i < group.Count; i++)
            {
                var data = group[i];
                int row, col;

                // The first entry of a run goes to the top of startCol without a free-cell scan.
                // GetNextCol has already picked a column whose top cell is free, or returned 100
                // so the range check below ends the run.
                if (i == 0)
                {
                    // 同一列的第一个，从0行开始
                    row = 0;
                    col = startCol;
                }
                else
                {
                    var last = column[i - 1];

                    if (hasTurned)
                    {
                        // 已转向：继续在右侧放置
                        row = last.Row;
                        col = last.Col + 1;
                    }
                    else
                    {
                        // 正常在同一列向下
                        row = last.Row + 1;
                        col = last.Col;

                        // 碰到底部或被占：换右
                        if (row >= MaxRows || IsOccupied(row, col))
                        {
                            // Example: Banker x8 fills column 0 and tails to (5,1) and (5,2). A
                            // following Player run starts at column 1 and fills rows 0-4. It then
                            // finds (5,1) taken and turns to (4,2).
                            hasTurned = true;
                            row = last.Row;
                            col = last.Col + 1;
                        }
                    }

                    // 尝试向右寻找空位
                    while (col < MaxCols && IsOccupied(row, col))
                    {
                        // IsOccupied treats out-of-range cells as taken, so this scan stops at col
                        // 100 and the check below ends the run.
                        col++;
                    }
                }

                // Leaving the loop drops the rest of this run; the partial list is still appended
                // to Columns.
                if (col >= MaxCols || row >= MaxRows)
                {
                    // 超出范围
                    break;
                }

                var entry = new BigRoadEntry
                {
                    Result = data.Result,
                    Row = row,
                    Col = col,
                    TieCount = data.TieCount,
                    HasBankerPair = data.BankerPair,
                    HasPlayerPair = data.PlayerPair,
                    HasLuckySix = data.LuckySix,
                    IsOccupied = true
                };

                _grid[row, col] = entry;
                column.Add(entry);
            }

            _columns.Add(column);
        }
    }

    private int GetNextCol(int columnIndex)
    {
        if (_columns.Count == 0) return 0;
        var last = _columns.Last();
        // An empty last column means its streak no longer fitted, so no later streak fits either.
        if (last.Count == 0) return MaxCols;
        
        // The next run starts one column right of where the previous run started, not where it
        // ended. A tail along the bottom does not push it right; only a taken top cell does.
        int lastCol = last[0].Col;
        int nextCol = lastCol + 1;
        
        // 确保从顶部空闲的位置开始
        while (nextCol < MaxCols && IsOccupied(0, nextCol))
        {
            nextCol++;
        }
        
        return nextCol;
    }

    private bool IsOccupied(int row, int col)
    {
        // Cells outside the grid count as occupied, which lets callers scan rightward without
        // their own bounds checks.
        if (row < 0 || row >= MaxRows || col < 0 || col >= MaxCols) return true;
        return _grid[row, col] != null && _grid[row, col].IsOccupied;
    }

    /// <summary>
    /// 获取渲染用的单元格列表
    /// </summary>
    public List<RoadmapCell> GetCells()
    {
        var cells = new List<RoadmapCell>();

        for (int r = 0; r < MaxRows; r++)
        {
            for (int c = 0; c < MaxCols; c++)
            {
                var entry = _grid[r, c];
                if (entry != null && entry.IsOccupied)
                {
                    // A Tie entry is stored only for all-tie input, and it maps to CellType.Tie
                    // here.
                    CellType cellType = CellType.Empty;
                    if (entry.Result == ResultType.Banker)
                        cellType = CellType.BankerWin;
                    else if (entry.Result == ResultType.Player)
                        cellType = CellType.PlayerWin;
                    else if (entry.Result == ResultType.Tie)
                        cellType = CellType.Tie;

                    cells.Add(new RoadmapCell
                    {
                        Row = r,
                        Col = c,
                        CellType = cellType,
                        TieCount = entry.TieCount,
                        HasBankerPair = entry.HasBankerPair,
                        HasPlayerPair = entry.HasPlayerPair,
                        HasLuckySix = entry.HasLuckySix
                    });
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// 预处理原始结果，和计入上一个结果，首局前的和计入第一个结果
    /// </summary>
    private List<BigRoadData> PreProcess(List<GameResult> results)
    {
        var processed = new List<BigRoadData>();

        // Ties before the first winner wait in pendingTieCount and go to that winner. T,T,B,T,P
        // yields B with TieCount 3 and P with 0.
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
                processed.Add(new BigRoadData
                {
                    Result = result.Result,
                    BankerPair = result.BankerPair,
                    PlayerPair = result.PlayerPair,
                    LuckySix = result.LuckySix,
                    TieCount = processed.Count == 0 ? pendingTieCount : 0
                });
            }
        }

        // With only ties, a single Tie entry carries the whole count so something still appears at
        // (0,0).
        if (processed.Count == 0 && pendingTieCount > 0)
        {
            // 只有和，没有庄闲
            processed.Add(new BigRoadData { Result = ResultType.Tie, TieCount = pendingTieCount });
        }

        return processed;
    }

    /// <summary>
    /// One folded result: a winner plus the ties that followed it.
    /// </summary>
    private class BigRoadData
    {
        public ResultType Result { get; set; }
        public int TieCount { get; set; }
        public bool BankerPair { get; set; }
        public bool PlayerPair { get; set; }
        public bool LuckySix { get; set; }
    }
}
