/*
 * Holds nullable data carriers for a shoe's round list and its running totals, plus a mapper that
 * turns one round into a scoreboard GameResult. Because every round field is nullable, the mapper
 * fills each gap with a default: false for flags, 0 for numbers, and Tie for any result text other
 * than banker or player.
 */
using BaccaratScoreboard.Core.Models;

namespace HeGuanApp.Services;

public class RoadmapInputVo
{
    public long? GroupId { get; set; }
    public int? ShoeNumber { get; set; }
    public List<RoadmapRoundInputVo>? Rounds { get; set; }
    public RoadmapStatsVo? Stats { get; set; }
}

public class RoadmapRoundInputVo
{
    public long? RoundId { get; set; }
    public int? ShoeNumber { get; set; }
    public int? RoundNumber { get; set; }
    public string? ResultType { get; set; }  // "PLAYER", "BANKER", "TIE"
    public bool? HasBankerPair { get; set; }
    public bool? HasPlayerPair { get; set; }
    public bool? LuckySix { get; set; }
    public int? BankerTotal { get; set; }
    public int? PlayerTotal { get; set; }
    public DateTime? SettleTime { get; set; }
}

/// <summary>
/// 当前大路统计
/// </summary>
public class RoadmapStatsVo
{
    public int TotalGames { get; set; }
    public int BankerWins { get; set; }
    public int PlayerWins { get; set; }
    public int TieCount { get; set; }
    public int BankerPairCount { get; set; }
    public int PlayerPairCount { get; set; }
    public int LuckySixCount { get; set; }
}

/// <summary>
/// 将后端回合数据转换为前端 GameResult
/// </summary>
public static class RoadmapMapper
{
    public static GameResult ToGameResult(RoadmapRoundInputVo r)
    {
        // A null result becomes an empty string and the match ignores case, so "banker" maps to
        // Banker while null, "tie" or any unknown text all fall to Tie.
        var resultType = (r.ResultType ?? "").ToUpperInvariant() switch
        {
            "BANKER" => ResultType.Banker,
            "PLAYER" => ResultType.Player,
            _ => ResultType.Tie
        };

        // 后端 Result=BANKER 且 BankerTotal=6 应映射为 LuckySix
        var luckySix = (r.LuckySix ?? false) || (resultType == ResultType.Banker && r.BankerTotal == 6);

        // The point totals and game number are set by the object initializer after construction.
        // For example, ResultType "banker" with BankerTotal 6 and LuckySix null yields luckySix
        // true, while PLAYER with BankerTotal 6 stays false unless the flag is set.
        return new GameResult(
            result: resultType,
            bankerPair: r.HasBankerPair ?? false,
            playerPair: r.HasPlayerPair ?? false,
            luckySix: luckySix
        )
        {
            GameNumber = r.RoundNumber ?? 0,
            BankerPoints = r.BankerTotal ?? 0,
            PlayerPoints = r.PlayerTotal ?? 0
        };
    }
}
