/*
 * Builds every roadmap for one shoe from a RoadmapInputVo. Load maps the rounds to GameResult
 * values in order and runs the big road first, because the big eye, small and cockroach roads and
 * the prediction all come from its Columns. The three-star and bead roads read the results
 * directly. Load then fills the counters and raises one change notification. Every call replaces
 * every property, so nothing carries over from an earlier load.
 */
using System.ComponentModel;
using BaccaratScoreboard.Core.Models;
using BaccaratScoreboard.Core.Services;

namespace HeGuanApp.Services;

/// <summary>
/// 一个群本靴的路单：大路、大眼仔、小路、蟑螂仔、三星路、珠盘路、下局预测与统计。
/// </summary>
public sealed class RoadmapViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Setters are private, so only Load changes these values.
    /// </summary>
    public int ShoeNumber { get; private set; }
    public int TotalGames { get; private set; }
    public int BankerWins { get; private set; }
    public int PlayerWins { get; private set; }
    public int TieCount { get; private set; }
    public int BankerPairCount { get; private set; }
    public int PlayerPairCount { get; private set; }
    public int LuckySixCount { get; private set; }

    public IReadOnlyList<RoadmapCell> BigRoadCells { get; private set; } = [];
    public IReadOnlyList<RoadmapCell> BigEyeRoadCells { get; private set; } = [];
    public IReadOnlyList<RoadmapCell> SmallRoadCells { get; private set; } = [];
    public IReadOnlyList<RoadmapCell> CockroachRoadCells { get; private set; } = [];
    public IReadOnlyList<RoadmapCell> ThreeStarRoadCells { get; private set; } = [];
    public IReadOnlyList<RoadmapCell> BeadRoadCells { get; private set; } = [];
    public PredictionResult? Prediction { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Recomputes every road from the rounds in order. The counts come from Stats, or from the
    /// rounds when Stats is null. One PropertyChanged (all properties) is raised at the end.
    /// </summary>
    public void Load(RoadmapInputVo input)
    {
        // A null Rounds list is treated as empty, which leaves every road empty and every counted
        // total at 0.
        var results = (input.Rounds ?? []).Select(RoadmapMapper.ToGameResult).ToList();

        // New service instances are made on every call, so no road state is shared between loads
        // or between groups.
        var bigRoad = new BigRoadServiceV2();
        // Calculate has to run before GetCells and Columns are read; the derived roads and the
        // prediction depend on its result.
        bigRoad.Calculate(results);
        var derived = new DerivedRoadService();
        BigRoadCells = bigRoad.GetCells();
        BigEyeRoadCells = derived.CalculateBigEyeRoad(bigRoad.Columns);
        SmallRoadCells = derived.CalculateSmallRoad(bigRoad.Columns);
        CockroachRoadCells = derived.CalculateCockroachRoad(bigRoad.Columns);
        ThreeStarRoadCells = derived.CalculateThreeStarRoad(results);
        BeadRoadCells = new BeadRoadService().Calculate(results);
        Prediction = new PredictionService().Predict(bigRoad.Columns);

        // A missing shoe number shows as 0.
        ShoeNumber = input.ShoeNumber ?? 0;
        var stats = input.Stats;
        TotalGames = stats?.TotalGames ?? results.Count;
        BankerWins = stats?.BankerWins ?? results.Count(r => r.Result == ResultType.Banker);
        PlayerWins = stats?.PlayerWins ?? results.Count(r => r.Result == ResultType.Player);
        TieCount = stats?.TieCount ?? results.Count(r => r.Result == ResultType.Tie);
        BankerPairCount = stats?.BankerPairCount ?? results.Count(r => r.BankerPair);
        PlayerPairCount = stats?.PlayerPairCount ?? results.Count(r => r.PlayerPair);
        LuckySixCount = stats?.LuckySixCount ?? results.Count(r => r.LuckySix);

        // An empty property name tells bindings that every property changed, so one event replaces
        // a separate notice for each road and counter.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
