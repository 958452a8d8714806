/*
 * Turns game results into bead-road cells, one per result in input order, filled top to bottom in
 * columns of six and then left to right. Results that would land past the fourteenth column are
 * dropped. A Banker win with LuckySix is labelled 六 instead of 庄, and each cell keeps the result's
 * pair flags.
 */
using System.Collections.Generic;
using BaccaratScoreboard.Core.Models;

namespace BaccaratScoreboard.Core.Services;

/// <summary>
/// 珠盘路计算服务
/// 每个结果占一个独立的圆点，遵循竖向6行排列，满6行换列的规则
/// </summary>
public class BeadRoadService
{
    public const int MaxRows = 6;
    public const int MaxCols = 14;

    public List<RoadmapCell> Calculate(List<GameResult> results)
    {
        var cells = new List<RoadmapCell>();
        
        if (results == null || results.Count == 0)
            return cells;

        int index = 0;
        foreach (var result in results)
        {
            // Fill is column-major: index 13 gives col 13/6 = 2 and row 13%6 = 1. Index 84 is the
            // first to reach col 14, so at most 84 results are shown.
            int col = index / MaxRows;
            int row = index % MaxRows;

            if (col >= MaxCols) break; // 简单截断超长记录

            var cellType = result.Result switch
            {
                ResultType.Banker => CellType.BankerWin,
                ResultType.Player => CellType.PlayerWin,
                _ => CellType.Tie
            };

            cells.Add(new RoadmapCell
            {
                Row = row,
                Col = col,
                CellType = cellType,
                Text = result.Result switch
                {
                    ResultType.Banker => result.LuckySix ? "六" : "庄",
                    ResultType.Player => "闲",
                    _ => "和"
                },
                HasBankerPair = result.BankerPair,
                HasPlayerPair = result.PlayerPair,
                HasLuckySix = result.LuckySix
            });

            index++;
        }

        return cells;
    }
}
