/*
 * Renders the counters and several score roadmaps held by a RoadmapViewModel onto WPF text blocks
 * and canvases. Whenever the DataContext changes, the control moves its PropertyChanged
 * subscription to the new view model. Every property change then queues one full redraw on the
 * dispatcher. Each redraw rebuilds every canvas from scratch: it clears the canvas, draws the grid
 * lines, adds shapes for each cell according to its CellType, and sets the canvas size from
 * columns times cell size. The shape drawer for derived cells is also reused for the prediction
 * icons, with explicit pixel offsets.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using BaccaratScoreboard.Core.Models;
using BaccaratScoreboard.Core.Services;
using HeGuanApp.Services;

namespace HeGuanApp.Views.Controls;

public partial class RoadmapPanelControl : UserControl
{
    /// <summary>
    /// The view model currently subscribed to. It is kept so the handler can be detached when the
    /// DataContext changes; otherwise the old view model would keep triggering redraws and holding
    /// a reference to this control.
    /// </summary>
    private RoadmapViewModel? _vm;
    /// <summary>
    /// Cell edge lengths in device-independent units. For example, the big road canvas is 40 × 13 =
    /// 520 wide.
    /// </summary>
    private const double BigCell = 13.0;
    private const double DerivedCell = 10.0;
    private const double BeadCell = 15.0;
    private const double ThreeStarCell = 10.0;

    public RoadmapPanelControl()
    {
        InitializeComponent();
        // Fires for every DataContext change, including a change to null or to a
        // non-RoadmapViewModel, which ends in a cleared display.
        DataContextChanged += (_, _) => BindViewModel();
    }

    private void BindViewModel()
    {
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = DataContext as RoadmapViewModel;
        if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
        // An immediate redraw makes a newly bound view model appear without waiting for its first
        // property change.
        RefreshAll();
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Queuing through the dispatcher keeps drawing on the UI thread. Every notification,
        // whatever the property, queues a complete redraw, so N changes in a row cause N redraws.
        Dispatcher.BeginInvoke(new Action(RefreshAll));
    }

    private void RefreshAll()
    {
        // With no view model the canvases are cleared, but the counter text blocks keep their last
        // values.
        if (_vm is null) { ClearAll(); return; }

        ShoeRun.Text = _vm.ShoeNumber.ToString();
        TotalRun.Text = _vm.TotalGames.ToString();
        BankerRun.Text = _vm.BankerWins.ToString();
        PlayerRun.Text = _vm.PlayerWins.ToString();
        TieRun.Text = _vm.TieCount.ToString();
        BpRun.Text = _vm.BankerPairCount.ToString();
        PpRun.Text = _vm.PlayerPairCount.ToString();
        LuckyRun.Text = _vm.LuckySixCount.ToString();

        DrawBigRoad(_vm.BigRoadCells);
        // All three derived roads share a 10-unit cell, 30 columns and the row count taken from
        // DerivedRoadService.MaxRows.
        DrawDerivedRoad(BigEyeCanvas, _vm.BigEyeRoadCells, DerivedCell, DerivedRoadService.MaxRows);
        DrawDerivedRoad(SmallRoadCanvas, _vm.SmallRoadCells, DerivedCell, DerivedRoadService.MaxRows);
        DrawDerivedRoad(CockroachCanvas, _vm.CockroachRoadCells, DerivedCell, DerivedRoadService.MaxRows);
        DrawThreeStarRoad(_vm.ThreeStarRoadCells);
        DrawBeadRoad(_vm.BeadRoadCells);
        DrawPrediction(_vm.Prediction);
    }

    private void ClearAll()
    {
        BigRoadCanvas.Children.Clear();
        BigEyeCanvas.Children.Clear();
        SmallRoadCanvas.Children.Clear();
        CockroachCanvas.Children.Clear();
        ThreeStarCanvas.Children.Clear();
        BeadCanvas.Children.Clear();
        BankerPredictionCanvas.Children.Clear();
        PlayerPredictionCanvas.Children.Clear();
    }

    private void DrawBigRoad(IReadOnlyList<RoadmapCell> cells)
    {
        BigRoadCanvas.Children.Clear();
        // The grid is added first so the cell shapes, added later, render on top of it.
        DrawGrid(BigRoadCanvas, BigCell, BigRoadServiceV2.MaxRows, 40);
        foreach (var c in cells)
            DrawMainRoadCell(BigRoadCanvas, c, BigCell);
        BigRoadCanvas.Width = 40 * BigCell;
        BigRoadCanvas.Height = BigRoadServiceV2.MaxRows * BigCell;
    }

    private void DrawDerivedRoad(Canvas canvas, IReadOnlyList<RoadmapCell> cells, double size, int rows)
    {
        canvas.Children.Clear();
        DrawGrid(canvas, size, rows, 30);
        foreach (var c in cells)
            DrawDerivedCell(canvas, c, size);
        canvas.Width = 30 * size;
        canvas.Height = rows * size;
    }

    private void DrawThreeStarRoad(IReadOnlyList<RoadmapCell> cells)
    {
        ThreeStarCanvas.Children.Clear();
        // A fixed grid of 3 rows by 20 columns, whose cells are drawn with the same shapes as the
        // big road.
        DrawGrid(ThreeStarCanvas, ThreeStarCell, 3, 20);
        foreach (var c in cells)
            DrawMainRoadCell(ThreeStarCanvas, c, ThreeStarCell);
        ThreeStarCanvas.Width = 20 * ThreeStarCell;
        ThreeStarCanvas.Height = 3 * ThreeStarCell;
    }

    private void DrawBeadRoad(IReadOnlyList<RoadmapCell> cells)
    {
        BeadCanvas.Children.Clear();
        DrawGrid(BeadCanvas, BeadCell, BeadRoadService.MaxRows, BeadRoadService.MaxCols);
        foreach (var c in cells)
        {
            double x = c.Col * BeadCell;
            double y = c.Row * BeadCell;
            // A 1-unit pad gives a 13-unit bead centred in each 15-unit cell.
            double pad = 1;
            double sz = BeadCell - pad * 2;
            Brush colorBrush = c.CellType switch
            {
                CellType.BankerWin => Brushes.Red,
                CellType.PlayerWin => Brushes.Blue,
                CellType.Tie => Brushes.Green,
                _ => Brushes.LightGray
            };
            var fill = new Ellipse { Width = sz, Height = sz, Fill = colorBrush, Stroke = colorBrush };
            Canvas.SetLeft(fill, x + pad);
            Canvas.SetTop(fill, y + pad);
            BeadCanvas.Children.Add(fill);

            if (!string.IsNullOrEmpty(c.Text))
            {
                // The text starts at the bead's left edge and is centred in a block 6.75 × 1.8 ≈
                // 12.2 units wide. The "六" string is drawn in yellow and any other text in white.
                AddText(BeadCanvas, c.Text, x + pad, y + pad + 1, c.Text == "六" ? Brushes.Yellow : Brushes.White, 6.75);
            }
            // Pair markers are 4-unit dots. The banker dot sits at the top-left (+2), and the
            // player dot sits at 15 − 5 = 10, so it spans 10 to 14, just inside the bottom-right
            // corner.
            if (c.HasBankerPair) AddDot(BeadCanvas, x + 2, y + 2, Brushes.DarkRed);
            if (c.HasPlayerPair) AddDot(BeadCanvas, x + BeadCell - 5, y + BeadCell - 5, Brushes.DarkBlue);
        }
        BeadCanvas.Width = BeadRoadService.MaxCols * BeadCell;
        BeadCanvas.Height = BeadRoadService.MaxRows * BeadCell;
    }

    private void DrawPrediction(PredictionResult? prediction)
    {
        BankerPredictionCanvas.Children.Clear();
        PlayerPredictionCanvas.Children.Clear();
        // A null prediction leaves both rows blank.
        if (prediction is null) return;

        DrawPredictionRow(BankerPredictionCanvas, "庄", Brushes.Red,
            prediction.BigEyeIfBanker,
            prediction.SmallRoadIfBanker,
            prediction.CockroachIfBanker);

        DrawPredictionRow(PlayerPredictionCanvas, "闲", Brushes.Blue,
            prediction.BigEyeIfPlayer,
            prediction.SmallRoadIfPlayer,
            prediction.CockroachIfPlayer);
    }

    /// <summary>
    /// The row holds one labelled circle followed by three icons, each 28 wide with an 8-unit gap,
    /// placed at x = 2, 38, 74 and 110.
    /// </summary>
    private static void DrawPredictionRow(Canvas canvas, string label, Brush color,
        CellType bigEye, CellType smallRoad, CellType cockroach)
    {
        double iconSize = 28;
        double spacing = 8;
        double x = 2, y = 2;

        DrawLabelCircle(canvas, x, y, iconSize, label, color);
        x += iconSize + spacing;

        DrawPredictionIcon(canvas, x, y, iconSize, bigEye);
        x += iconSize + spacing;

        DrawPredictionIcon(canvas, x, y, iconSize, smallRoad);
        x += iconSize + spacing;

        DrawPredictionIcon(canvas, x, y, iconSize, cockroach);
    }

    private static void DrawLabelCircle(Canvas canvas, double x, double y, double size, string text, Brush color)
    {
        var circle = new Ellipse { Width = size, Height = size, Stroke = color, StrokeThickness = 2, Fill = Brushes.Transparent };
        Canvas.SetLeft(circle, x);
        Canvas.SetTop(circle, y);
        canvas.Children.Add(circle);
        // The font is 0.42 × 28 ≈ 11.8, and the text is dropped by 15% of the circle size so it
        // sits roughly at vertical centre.
        AddText(canvas, text, x, y + size * 0.15, color, size * 0.42);
    }

    private static void DrawPredictionIcon(Canvas canvas, double x, double y, double size, CellType cellType)
    {
        // Empty means no prediction: it has no derived-road shape, so a grey question mark is drawn instead.
        if (cellType == CellType.Empty)
        {
            var c = new Ellipse { Width = size, Height = size, Stroke = Brushes.LightGray, StrokeThickness = 1, Fill = Brushes.WhiteSmoke };
            Canvas.SetLeft(c, x);
            Canvas.SetTop(c, y);
            canvas.Children.Add(c);
            AddText(canvas, "?", x, y + size * 0.12, Brushes.Gray, size * 0.45);
            return;
        }

        // A throwaway cell carries only the type. Its Col and Row are overridden by the explicit
        // offsets passed in.
        var tempCell = new RoadmapCell { Col = 0, Row = 0, CellType = cellType };
        DrawDerivedCell(canvas, tempCell, size, offsetX: x, offsetY: y);
    }

    private static void DrawMainRoadCell(Canvas canvas, RoadmapCell cell, double size)
    {
        double x = cell.Col * size, y = cell.Row * size;
        double pad = 1;
        double sz = size - pad * 2;
        // The outline is red only for BankerWin and blue for every other type.
        var circle = new Ellipse { Width = sz, Height = sz, StrokeThickness = 1.5, Stroke = cell.CellType == CellType.BankerWin ? Brushes.Red : Brushes.Blue, Fill = Brushes.Transparent };
        Canvas.SetLeft(circle, x + pad);
        Canvas.SetTop(circle, y + pad);
        canvas.Children.Add(circle);

        if (cell.TieCount > 0)
        {
            // A single green slash from bottom-left to top-right marks ties, whatever the value of
            // TieCount.
            canvas.Children.Add(new Line { X1 = x + pad, Y1 = y + size - pad, X2 = x + size - pad, Y2 = y + pad, Stroke = Brushes.Green, StrokeThickness = 1.5 });
        }

        if (cell.HasBankerPair)
            AddDot(canvas, x + 1, y + 1, Brushes.Red);
        if (cell.HasPlayerPair)
            AddDot(canvas, x + size - 5, y + size - 5, Brushes.RoyalBlue);
        // The "六" text is drawn at half the cell size, in orange.
        if (cell.HasLuckySix)
            AddText(canvas, "六", x + pad, y + pad, Brushes.Orange, size * 0.5);
    }

    private static void DrawDerivedCell(Canvas canvas, RoadmapCell cell, double size, double offsetX = -1, double offsetY = -1)
    {
        // A negative offset, -1 by default, means the position comes from the grid. Zero or any
        // positive offset is used as an absolute pixel position.
        double x = offsetX >= 0 ? offsetX : cell.Col * size;
        double y = offsetY >= 0 ? offsetY : cell.Row * size;
        double pad = 1;
        double sz = size - pad * 2;
        // Only the three red types are drawn in red. All remaining types fall back to blue.
        var color = (cell.CellType is CellType.RedHollow or CellType.RedSolid or CellType.RedSlash) ? Brushes.Red : Brushes.Blue;

        // Types with no case here, such as Empty, add nothing to the canvas.
        switch (cell.CellType)
        {
            case CellType.RedHollow:
            case CellType.BlueHollow:
            {
                var el = new Ellipse { Width = sz, Height = sz, Stroke = color, StrokeThickness = 1.5, Fill = Brushes.Transparent };
                Canvas.SetLeft(el, x + pad); Canvas.SetTop(el, y + pad);
                canvas.Children.Add(el);
                break;
            }
            case CellType.RedSolid:
            case CellType.BlueSolid:
            {
                var dot = new Ellipse { Width = sz, Height = sz, Fill = color, Stroke = color };
                Canvas.SetLeft(dot, x + pad); Canvas.SetTop(dot, y + pad);
                canvas.Children.Add(dot);
                break;
            }
            case CellType.RedSlash:
            case CellType.BlueSlash:
            {
                canvas.Children.Add(new Line { X1 = x + pad, Y1 = y + size - pad, X2 = x + size - pad, Y2 = y + pad, Stroke = color, StrokeThickness = 2 });
                break;
            }
            // 主支也可能出现在衍生列中
            case CellType.BankerWin:
            case CellType.PlayerWin:
                DrawMainRoadCell(canvas, cell, size);
                break;
        }
    }

    private static void DrawGrid(Canvas canvas, double size, int rows, int cols)
    {
        var brush = new SolidColorBrush(Color.FromRgb(220, 220, 220));
        // This draws rows + 1 horizontal and cols + 1 vertical lines, so a 3 × 20 grid gets 4 + 21
        // = 25 lines.
        for (int r = 0; r <= rows; r++)
            canvas.Children.Add(new Line { X1 = 0, Y1 = r * size, X2 = cols * size, Y2 = r * size, Stroke = brush, StrokeThickness = 0.5 });
        for (int c = 0; c <= cols; c++)
            canvas.Children.Add(new Line { X1 = c * size, Y1 = 0, X2 = c * size, Y2 = rows * size, Stroke = brush, StrokeThickness = 0.5 });
    }

    private static void AddDot(Canvas canvas, double x, double y, Brush fill)
    {
        // The dot is positioned by its top-left corner, so callers subtract 5 from the cell's far
        // edge to keep it 1 unit inside.
        var d = new Ellipse { Width = 4, Height = 4, Fill = fill };
        Canvas.SetLeft(d, x); Canvas.SetTop(d, y);
        canvas.Children.Add(d);
    }

    private static void AddText(Canvas canvas, string text, double x, double y, Brush fg, double fontSize)
    {
        // The text is centred within a block 1.8 times the font size wide, starting at x. For
        // example, a font of 6.75 gives a block about 12.2 wide.
        var t = new TextBlock
        {
            Text = text, Foreground = fg, FontSize = fontSize, FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center, Width = fontSize * 1.8
        };
        Canvas.SetLeft(t, x); Canvas.SetTop(t, y);
        canvas.Children.Add(t);
    }
}
