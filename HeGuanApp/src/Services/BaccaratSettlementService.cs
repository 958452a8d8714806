/*
 * Turns the dealer's card texts into a round result and sends it to the IM platform. AnalyzeRound
 * maps each text to a point, runs BaccaratAnalyzer on the full hands and builds a display label
 * through GameResult. SettleAsync calls AnalyzeRound and turns a bad card into a failed result
 * instead of an exception. It then posts the totals, the flags and the original card texts through
 * HttpService.
 */
using BaccaratCalculator.Core;
using BaccaratCalculator.Core.Models;
using BaccaratScoreboard.Core.Models;

namespace HeGuanApp.Services;

/// <summary>
/// 开牌结算：由牌面（A、2…9、10、J、Q、K）经 BaccaratAnalyzer 算出本局结果，再提交 IM 平台。
/// </summary>
public class BaccaratSettlementService
{
    private readonly HttpService _httpService;
    /// <summary>
    /// One analyser is kept per service; its Rules also decide the lucky-six flag, so the flag
    /// follows the same rule as the analysis.
    /// </summary>
    private readonly BaccaratAnalyzer _analyzer = new();

    public BaccaratSettlementService(HttpService httpService)
    {
        _httpService = httpService;
    }

    /// <summary>本局分析结果与展示文案（如 "庄 庄对"）。</summary>
    public sealed class RoundAnalysis
    {
        public required BaccaratAnalysisResult Analysis { get; init; }
        public required BaccaratResult Result { get; init; }
        public required bool LuckySix { get; init; }
        public required string ResultLabel { get; init; }
    }

    /// <summary>
    /// Two or three cards a side; a third card counts as drawn. Pairs compare the card texts, so
    /// 10 and K score alike but are no pair. An unknown card text throws ArgumentException.
    /// </summary>
    public RoundAnalysis AnalyzeRound(List<string> bankerCards, List<string> playerCards)
    {
        // Each side needs at least two cards: a shorter list makes the indexer throw
        // ArgumentOutOfRangeException, which is also an ArgumentException. Cards after the third
        // are ignored. CardPoint matches texts exactly, so "7" gives 7 and "Q" gives 0, while "a",
        // "1" or " 7" throw.
        var input = new BaccaratRoundInput
        {
            BankerCard1 = CardPoint(bankerCards[0]),
            BankerCard2 = CardPoint(bankerCards[1]),
            HasBankerCard3 = bankerCards.Count > 2,
            BankerCard3 = bankerCards.Count > 2 ? CardPoint(bankerCards[2]) : 0,
            PlayerCard1 = CardPoint(playerCards[0]),
            PlayerCard2 = CardPoint(playerCards[1]),
            HasPlayerCard3 = playerCards.Count > 2,
            PlayerCard3 = playerCards.Count > 2 ? CardPoint(playerCards[2]) : 0,
            HasBankerPairOverride = bankerCards[0] == bankerCards[1],
            HasPlayerPairOverride = playerCards[0] == playerCards[1],
        };

        var analysis = _analyzer.AnalyzeRound(input);
        // With every card given, the first outcome is read as this round's result.
        var result = analysis.Outcomes[0].Result;
        // Uses the final banker total, so a banker win that reaches 6 on a third card also counts.
        var luckySix = _analyzer.Rules.IsLuckySix(result, analysis.BankerTotal);
        // The analyser's result is mapped onto the scoreboard's ResultType so that GameResult can
        // build the label.
        var resultType = result switch
        {
            BaccaratResult.BankerWin => ResultType.Banker,
            BaccaratResult.PlayerWin => ResultType.Player,
            _ => ResultType.Tie
        };
        var label = new GameResult(resultType, analysis.HasBankerPair, analysis.HasPlayerPair, luckySix).ToString();
        return new RoundAnalysis { Analysis = analysis, Result = result, LuckySix = luckySix, ResultLabel = label };
    }

    /// <summary>
    /// 计算并提交本局结果（POST /game/bet/settle）。
    /// </summary>
    public async Task<(bool Success, string Message, GameRoundSettleResult? Data)> SettleAsync(
        long groupId, int shoeNumber, int roundNumber, List<string> bankerCards, List<string> playerCards, string token)
    {
        RoundAnalysis round;
        // Only ArgumentException is caught: an unknown card text or fewer than two cards on a side
        // becomes (false, message, null). Any other exception from the analyser still propagates.
        try
        {
            round = AnalyzeRound(bankerCards, playerCards);
        }
        catch (ArgumentException ex)
        {
            return (false, ex.Message, null);
        }

        // ResultType is the upper-case string form of the result. The card lists are sent as the
        // dealer entered them, not as points.
        var request = new GameRoundSettleRequest
        {
            GroupId = groupId,
            ShoeNumber = shoeNumber,
            RoundNumber = roundNumber,
            ResultType = round.Result switch
            {
                BaccaratResult.BankerWin => "BANKER",
                BaccaratResult.PlayerWin => "PLAYER",
                _ => "TIE"
            },
            BankerTotal = round.Analysis.BankerTotal,
            PlayerTotal = round.Analysis.PlayerTotal,
            HasBankerPair = round.Analysis.HasBankerPair,
            HasPlayerPair = round.Analysis.HasPlayerPair,
            LuckySix = round.LuckySix,
            BankerCards = bankerCards,
            PlayerCards = playerCards,
        };
        // The HttpService tuple is returned unchanged, so its Success and Message decide what the
        // caller shows.
        return await _httpService.SettleGameRoundAsync(request, token);
    }

    /// <summary>A 记 1，2–9 记本身点数，10、J、Q、K 记 0。</summary>
    private static int CardPoint(string card) => card switch
    {
        "A" => 1,
        "10" or "J" or "Q" or "K" => 0,
        _ when card.Length == 1 && card[0] is >= '2' and <= '9' => card[0] - '0',
        _ => throw new ArgumentException($"无法识别的牌：{card}")
    };
}
