/*
 * Runs sequences of game results through the bead road, both big road services, the derived roads,
 * the three-star road and the prediction service, then checks cell positions, cell types and
 * counts. Results builds the input from a letter string. Positions reduces cells to (Row, Col)
 * pairs so that layout can be compared without other fields. The big road instances are
 * recalculated with new input inside one test, which shows that Calculate replaces what an earlier
 * call produced.
 */
using BaccaratScoreboard.Core.Models;
using BaccaratScoreboard.Core.Services;

namespace BaccaratScoreboard.Core.Tests;

public class RoadTests
{
    /// <summary>B/P/T 串转为结果列表，L 为幸运六的庄赢。</summary>
    private static List<GameResult> Results(string s) => s.Select(c => c switch
    {
        'B' => new GameResult(ResultType.Banker),
        'L' => new GameResult(ResultType.Banker, luckySix: true),
        'P' => new GameResult(ResultType.Player),
        _ => new GameResult(ResultType.Tie),
    }).ToList();

    private static List<(int Row, int Col)> Positions(IEnumerable<RoadmapCell> cells) => cells.Select(c => (c.Row, c.Col)).ToList();

    [Fact]
    public void BeadRoad_FillsSixPerColumnAndTruncates()
    {
        // Seven results with six rows per column put the seventh at row 0 of column 1, which the
        // assertion on cells[6] checks.
        var cells = new BeadRoadService().Calculate(Results("BPTLBBP"));

        // The fourth result, a lucky-six banker win, gets its own text instead of the plain banker
        // text, while its cell type is not checked here.
        Assert.Equal(new[] { "庄", "闲", "和", "六" }, cells.Take(4).Select(c => c.Text));
        Assert.Equal(new[] { CellType.BankerWin, CellType.PlayerWin, CellType.Tie }, cells.Take(3).Select(c => c.CellType));
        Assert.Equal((0, 1), (cells[6].Row, cells[6].Col));
        // Ninety results give 84 cells, which is 14 full columns of six, so the bead road stops at
        // that size.
        Assert.Equal(84, new BeadRoadService().Calculate(Results(new string('B', 90))).Count);
    }

    [Fact]
    public void BigRoadV2_StreaksTiesAndDragonTail()
    {
        var road = new BigRoadServiceV2();
        // "TTBTBPP" gives a banker column and a player column of two each. The first entry carries
        // TieCount 3: the two leading ties plus the tie after the first banker.
        road.Calculate(Results("TTBTBPP"));
        Assert.Equal(new[] { 2, 2 }, road.Columns.Select(c => c.Count));
        Assert.Equal(3, road.Columns[0][0].TieCount);
        // The expected order shows GetCells lists cells row by row: row 0 of both columns, then
        // row 1.
        Assert.Equal(new[] { (0, 0), (0, 1), (1, 0), (1, 1) }, Positions(road.GetCells()));

        // 七个庄：第七个拐到右边；随后的闲从第 1 列开始，碰到龙尾后向右拐。
        road.Calculate(Results("BBBBBBB" + "PPPPPP"));
        // Row 5 is the bottom row, so (5, 1) means the seventh banker turned right along it.
        Assert.Equal((5, 1), (road.Columns[0][6].Row, road.Columns[0][6].Col));
        // The players go down rows 0 to 4 of column 1. The dragon tail holds row 5 there, so the
        // fifth player sits at (4, 1) and the sixth turns right to (4, 2).
        Assert.Equal((4, 2), (road.Columns[1][5].Row, road.Columns[1][5].Col));

        road.Calculate(Results("TT"));
        // With only ties and no banker or player column, V2 still yields one Tie cell that carries
        // the whole tie count.
        var only = Assert.Single(road.GetCells());
        Assert.Equal(CellType.Tie, only.CellType);
        Assert.Equal(2, only.TieCount);
    }

    [Fact]
    public void BigRoadV1_StreaksTiesAndDragonTail()
    {
        var road = new BigRoadService();
        // In V1 the two leading ties attach to the first banker. The tie between the two players
        // attaches to the first entry of the player column.
        road.Calculate(Results("TTBBPTP"));
        Assert.Equal(new[] { 2, 2 }, road.Columns.Select(c => c.Count));
        Assert.Equal(2, road.Columns[0][0].TieCount);
        Assert.Equal(1, road.Columns[1][0].TieCount);

        road.Calculate(Results("BBBBBBBB"));
        // Eight bankers fill rows 0 to 5 of column 0, then run right along row 5. All eight stay
        // in Columns[0].
        Assert.Equal(new[] { (0, 0), (1, 0), (2, 0), (3, 0), (4, 0), (5, 0), (5, 1), (5, 2) }, road.Columns[0].Select(e => (e.Row, e.Col)));

        // 龙尾走到最后一列后不再放子，也不覆盖已放的格子。
        road.Calculate(Results(new string('B', 80)));
        // Of 80 results, 5 are dropped once the tail stops. Columns and GetCells give the same
        // count.
        Assert.Equal(75, road.Columns[0].Count);
        Assert.Equal(75, road.GetCells().Count);
    }

    [Fact]
    public void DerivedRoads_CompareColumnLengths()
    {
        var big = new BigRoadServiceV2();
        // "BPBBPB" builds big road columns of lengths 1, 1, 2, 1, 1 that the derived roads
        // compare.
        big.Calculate(Results("BPBBPB"));
        var derived = new DerivedRoadService();

        var bigEye = derived.CalculateBigEyeRoad(big.Columns);
        Assert.Equal(new[] { CellType.RedHollow, CellType.BlueHollow, CellType.BlueHollow, CellType.BlueHollow }, bigEye.Select(c => c.CellType));
        // A change of colour opens a new derived column, and a repeat stacks below: one red in
        // column 0, then three blues down column 1.
        Assert.Equal(new[] { (0, 0), (0, 1), (1, 1), (2, 1) }, Positions(bigEye));

        Assert.Equal(new[] { CellType.BlueSolid, CellType.BlueSolid, CellType.RedSolid }, derived.CalculateSmallRoad(big.Columns).Select(c => c.CellType));
        Assert.Equal(CellType.RedSlash, Assert.Single(derived.CalculateCockroachRoad(big.Columns)).CellType);
        // Cut to three big road columns, the cockroach road yields nothing, even though the third
        // column has two entries.
        Assert.Empty(derived.CalculateCockroachRoad(big.Columns.Take(3).ToList()));
    }

    [Fact]
    public void ThreeStarRoad_FoldsTiesAndUsesThreeRows()
    {
        // The leading tie folds onto the first non-tie cell, and four results fill three rows
        // before wrapping to row 0 of column 1.
        var cells = new DerivedRoadService().CalculateThreeStarRoad(Results("TBPBP"));

        Assert.Equal(1, cells[0].TieCount);
        Assert.Equal(new[] { (0, 0), (1, 0), (2, 0), (0, 1) }, Positions(cells));
        // Unlike the V2 big road, the three-star road gives no cell when every result is a tie.
        Assert.Empty(new DerivedRoadService().CalculateThreeStarRoad(Results("TT")));
    }

    [Fact]
    public void Prediction_ShowsNextColoursForBankerAndPlayer()
    {
        var big = new BigRoadServiceV2();
        // "BPBB" leaves three big road columns, the last holding two bankers.
        big.Calculate(Results("BPBB"));

        var p = new PredictionService().Predict(big.Columns);

        Assert.Equal(CellType.RedHollow, p.BigEyeIfBanker);
        Assert.Equal(CellType.BlueHollow, p.BigEyeIfPlayer);
        Assert.Equal(CellType.RedSolid, p.SmallRoadIfBanker);
        Assert.Equal(CellType.BlueSolid, p.SmallRoadIfPlayer);
        // A further banker only lengthens the third column, so the cockroach road still has
        // nothing to compare.
        Assert.Equal(CellType.Empty, p.CockroachIfBanker);
        // 闲开新列时大路正好有三列：卡仔路不比较第三列的第一格，不出子。
        Assert.Equal(CellType.Empty, p.CockroachIfPlayer);
        // An empty column list gives Empty rather than throwing.
        Assert.Equal(CellType.Empty, new PredictionService().Predict(new()).BigEyeIfBanker);
    }
}
