/*
 * Everything worked out for one round: the third-card decision, the initial and final totals, the
 * pair flags, the possible outcomes with their summary and groupings, and the bet figures, which
 * are optional.
 */
namespace BaccaratCalculator.Core.Models;

public class BaccaratAnalysisResult
{
    public ThirdCardDecision Decision { get; set; } = new();
    public int PlayerInitialTotal { get; set; }
    public int BankerInitialTotal { get; set; }
    public int PlayerTotal { get; set; }
    public int BankerTotal { get; set; }
    public bool HasBankerPair { get; set; }
    public bool HasPlayerPair { get; set; }
    /// <summary>
    /// BaccaratSettlementService takes the first entry as the round's result once every card is
    /// known.
    /// </summary>
    public List<PossibleOutcome> Outcomes { get; set; } = new();
    public ResultSummary Summary { get; set; } = new();
    public List<List<PossibleOutcome>> OutcomeGroups { get; set; } = new();

    /// <summary>未选任何投注时为 null。</summary>
    public List<BetLine>? BetLines { get; set; }
    public BetPortfolio? BetPortfolio { get; set; }
    public BetSimpleSummary? BetSimpleSummary { get; set; }
}
