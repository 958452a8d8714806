/*
 * Applies the baccarat point and third-card rules to card values, producing totals, draw
 * decisions, reason strings and winners. CalculatePoints feeds the other methods.
 * PlayerDrawsThirdCard and BankerDrawsThirdCard decide draws, and DetermineWinner compares the
 * final totals. On top of these, ResolveFromDealtCards and ResolveFromHandTotals build one outcome
 * from a round input, while CalculateResult and AnalyzeThirdCardDecision work through a single
 * hand. CalculateWithKnownThirdCards and CalculateAllPossibleOutcomes enumerate third-card values
 * 0–9 into PossibleOutcome lists, which SummarizeOutcomes then counts; the class keeps no state,
 * and -1 in an outcome's third-card field marks a side that did not draw.
 */
using BaccaratCalculator.Core.Models;

namespace BaccaratCalculator.Core;

public class BaccaratRulesEngine
{
    /// <summary>
    /// Sums the point values and keeps the last digit, so 7+6+9 = 22 gives 2. A call with no cards
    /// gives 0, and because C# remainder keeps the sign, negative inputs can give a negative total.
    /// </summary>
    public int CalculatePoints(params int[] cardPoints) => cardPoints.Sum() % 10;

    /// <summary>
    /// A negative total fails the lower bound, so only totals 0 through 5 draw.
    /// </summary>
    public bool PlayerDrawsThirdCard(int playerTotal) => playerTotal >= 0 && playerTotal <= 5;

    /// <summary>
    /// Totals of 7 and up stand in every case. If the player stood, the banker draws on 0–5 just as
    /// the player would. Otherwise the player's third card decides for totals 3–6: banker 4 stands
    /// when that card is 1 and draws when it is 5, and banker 3 stands only on an 8.
    /// </summary>
    public bool BankerDrawsThirdCard(int bankerTotal, bool playerDrewThird, int playerThirdCard)
    {
        if (bankerTotal >= 7) return false;
        if (!playerDrewThird) return bankerTotal <= 5;
        return bankerTotal switch
        {
            <= 2 => true,
            3 => playerThirdCard != 8,
            4 => playerThirdCard >= 2 && playerThirdCard <= 7,
            5 => playerThirdCard >= 4 && playerThirdCard <= 7,
            6 => playerThirdCard is 6 or 7,
            _ => false
        };
    }

    /// <summary>
    /// Follows BankerDrawsThirdCard branch by branch to build a reason string. The 3–6 branches
    /// repeat the comparisons inline instead of reading draws, so a rule change has to be made in
    /// both methods. Only the ≤2 branch reads draws, which is true there.
    /// </summary>
    public string GetBankerDrawReason(int bankerTotal, bool playerDrewThird, int playerThirdCard)
    {
        if (bankerTotal >= 7) return $"庄家点数{bankerTotal}，停牌";
        if (!playerDrewThird) return bankerTotal <= 5 ? $"庄家点数{bankerTotal}≤5，闲家未补牌，庄家补牌" : $"庄家点数{bankerTotal}≥6，停牌";
        var draws = BankerDrawsThirdCard(bankerTotal, playerDrewThird, playerThirdCard);
        return bankerTotal switch
        {
            <= 2 => $"庄家点数{bankerTotal}≤2，无论闲家第三张何牌，{(draws ? "补牌" : "停牌")}",
            3 => $"庄家点数3，闲家第三张={playerThirdCard}，{(playerThirdCard != 8 ? "补牌" : "停牌(闲第3张=8)")}",
            4 => $"庄家点数4，闲家第三张={playerThirdCard}，{(playerThirdCard >= 2 && playerThirdCard <= 7 ? "补牌" : "停牌")}",
            5 => $"庄家点数5，闲家第三张={playerThirdCard}，{(playerThirdCard >= 4 && playerThirdCard <= 7 ? "补牌" : "停牌")}",
            6 => $"庄家点数6，闲家第三张={playerThirdCard}，{(playerThirdCard is 6 or 7 ? "补牌" : "停牌")}",
            _ => $"庄家点数{bankerTotal}，停牌"
        };
    }

    /// <summary>
    /// Compares the totals as given, so callers must pass totals already reduced mod 10.
    /// </summary>
    public BaccaratResult DetermineWinner(int bankerTotal, int playerTotal) =>
        bankerTotal > playerTotal ? BaccaratResult.BankerWin :
        playerTotal > bankerTotal ? BaccaratResult.PlayerWin :
        BaccaratResult.Tie;

    /// <summary>
    /// Callers pass the first two cards of a hand, and a pair is judged on equal values only.
    /// </summary>
    public bool HasPair(int card1, int card2) => card1 == card2;
    /// <summary>
    /// Requires a banker win with exactly 6 points, whatever number of cards made the total.
    /// </summary>
    public bool IsLuckySix(BaccaratResult result, int bankerTotal) => result == BaccaratResult.BankerWin && bankerTotal == 6;

    /// <summary>
    /// When UseFinalHandTotals is set, the cards are ignored and the totals path is used. Otherwise
    /// each third card counts only when its Has flag is set, and the outcome's third-card field is
    /// -1 when the flag is clear. The draw rules are not checked here; the flags alone decide which
    /// cards count, so player 3, 4 plus a flagged 5 gives 12 % 10 = 2.
    /// </summary>
    public PossibleOutcome ResolveFromDealtCards(BaccaratRoundInput input)
    {
        if (input.UseFinalHandTotals)
        {
            return ResolveFromHandTotals(input);
        }
        var pc = new List<int> { input.PlayerCard1, input.PlayerCard2 };
        if (input.HasPlayerCard3) pc.Add(input.PlayerCard3);
        var bc = new List<int> { input.BankerCard1, input.BankerCard2 };
        if (input.HasBankerCard3) bc.Add(input.BankerCard3);

        var pt = CalculatePoints(pc.ToArray());
        var bt = CalculatePoints(bc.ToArray());
        return BuildOutcome(input.HasPlayerCard3 ? input.PlayerCard3 : -1, input.HasBankerCard3 ? input.BankerCard3 : -1, pt, bt, input.HasPlayerCard3, input.HasBankerCard3);
    }

    /// <summary>
    /// Reduces the supplied totals mod 10, so 15 becomes 5. Both third-card values are recorded as
    /// -1, the player is marked as not drawing, and the banker's drawn flag is copied from
    /// HasBankerCard3.
    /// </summary>
    public PossibleOutcome ResolveFromHandTotals(BaccaratRoundInput input)
    {
        var pt = input.PlayerHandTotal % 10;
        var bt = input.BankerHandTotal % 10;
        return BuildOutcome(-1, -1, pt, bt, playerDrewThird: false, bankerDrewThird: input.HasBankerCard3);
    }

    /// <summary>
    /// Sets Result with the same comparison DetermineWinner uses; being static, it calls no
    /// instance method.
    /// </summary>
    private static PossibleOutcome BuildOutcome(int playerThirdCard, int bankerThirdCard, int playerTotal, int bankerTotal, bool playerDrewThird, bool bankerDrewThird) =>
        new()
        {
            PlayerThirdCard = playerThirdCard,
            BankerThirdCard = bankerThirdCard,
            PlayerTotal = playerTotal,
            BankerTotal = bankerTotal,
            Result = bankerTotal > playerTotal ? BaccaratResult.BankerWin : playerTotal > bankerTotal ? BaccaratResult.PlayerWin : BaccaratResult.Tie,
            PlayerDrewThird = playerDrewThird,
            BankerDrewThird = bankerDrewThird
        };

    /// <summary>
    /// Looks only at the first two cards of each side. A natural (8 or 9) on either side stops both
    /// hands, and the reasons name whose natural it was. Otherwise the player's draw comes from the
    /// two-card total.
    /// </summary>
    public ThirdCardDecision AnalyzeThirdCardDecision(int bankerCard1, int bankerCard2, int playerCard1, int playerCard2)
    {
        var bankerTotal = CalculatePoints(bankerCard1, bankerCard2);
        var playerTotal = CalculatePoints(playerCard1, playerCard2);

        var decision = new ThirdCardDecision();

        bool naturalBanker = bankerTotal is 8 or 9;
        bool naturalPlayer = playerTotal is 8 or 9;

        if (naturalBanker || naturalPlayer)
        {
            decision.IsNatural = true;
            decision.PlayerDraws = false;
            decision.PlayerReason = naturalPlayer ? $"闲家天牌({playerTotal})，不补牌" : $"庄家天牌({bankerTotal})，闲家不补牌";
            decision.BankerDraws = false;
            decision.BankerReason = naturalBanker ? $"庄家天牌({bankerTotal})，不补牌" : $"闲家天牌({playerTotal})，庄家不补牌";
            return decision;
        }

        decision.PlayerDraws = PlayerDrawsThirdCard(playerTotal);
        decision.PlayerReason = decision.PlayerDraws ? $"闲家点数{playerTotal}≤5，补第三张牌" : $"闲家点数{playerTotal}≥6，不补牌";

        if (decision.PlayerDraws)
        {
            // The reason says the banker waits for the player's third card, yet BankerDraws is
            // computed with that card set to 0. So banker 3 gives true, since 0 is not 8, and
            // banker 4 gives false, since 0 is below 2.
            decision.BankerReason = $"庄家点数{bankerTotal}，待闲家第三张牌后决定";
            decision.BankerDraws = BankerDrawsThirdCard(bankerTotal, true, 0);
        }
        else
        {
            // With the player standing, only the banker's 0–5 rule applies, so this value does not
            // depend on any later card.
            decision.BankerDraws = BankerDrawsThirdCard(bankerTotal, false, 0);
            decision.BankerReason = decision.BankerDraws ? $"庄家点数{bankerTotal}≤5，闲家未补牌，庄家补牌" : $"庄家点数{bankerTotal}≥6，不补牌";
        }

        return decision;
    }

    /// <summary>
    /// Evaluates one round from the given cards. An optional third card is used only when the rule
    /// says that side draws; otherwise the supplied card is ignored. A side that should draw but
    /// has no card keeps its two-card total.
    /// </summary>
    public RoundResult CalculateResult(int bankerCard1, int bankerCard2, int playerCard1, int playerCard2,
        int? playerCard3 = null, int? bankerCard3 = null)
    {
        // These nested initializers assign CardPoints on the PlayerHand and BankerHand objects the
        // RoundResult already holds, rather than creating new hands.
        var result = new RoundResult
        {
            PlayerHand = { CardPoints = new List<int> { playerCard1, playerCard2 } },
            BankerHand = { CardPoints = new List<int> { bankerCard1, bankerCard2 } }
        };

        var playerTotal = CalculatePoints(playerCard1, playerCard2);
        var bankerTotal = CalculatePoints(bankerCard1, bankerCard2);

        bool naturalPlayer = playerTotal is 8 or 9;
        bool naturalBanker = bankerTotal is 8 or 9;

        // A natural on either side ends the round on two cards each, and any supplied third cards
        // are left out.
        if (naturalPlayer || naturalBanker)
        {
            result.Result = DetermineWinner(bankerTotal, playerTotal);
            result.HasBankerPair = HasPair(bankerCard1, bankerCard2);
            result.HasPlayerPair = HasPair(playerCard1, playerCard2);
            result.IsLuckySix = IsLuckySix(result.Result, bankerTotal);
            result.Description = naturalPlayer && naturalBanker ? $"双天牌: 闲{playerTotal} vs 庄{bankerTotal}" :
                                 naturalPlayer ? $"闲家天牌({playerTotal})" : $"庄家天牌({bankerTotal})";
            return result;
        }

        bool pDraws = PlayerDrawsThirdCard(playerTotal);
        if (pDraws && playerCard3.HasValue)
        {
            result.PlayerHand.CardPoints.Add(playerCard3.Value);
            playerTotal = CalculatePoints(playerCard1, playerCard2, playerCard3.Value);
        }

        // Recomputes the banker's two-card total for the rule. The player counts as having drawn
        // only when a third card was both due and supplied; in every other case the 0 passed here
        // is not read.
        bool bDraws = BankerDrawsThirdCard(CalculatePoints(bankerCard1, bankerCard2), pDraws && playerCard3.HasValue, playerCard3 ?? 0);
        if (bDraws && bankerCard3.HasValue)
        {
            result.BankerHand.CardPoints.Add(bankerCard3.Value);
            bankerTotal = CalculatePoints(bankerCard1, bankerCard2, bankerCard3.Value);
        }

        // Compares the totals after any third cards. Pairs still look at the first two cards only.
        result.Result = DetermineWinner(bankerTotal, playerTotal);
        result.HasBankerPair = HasPair(bankerCard1, bankerCard2);
        result.HasPlayerPair = HasPair(playerCard1, playerCard2);
        result.IsLuckySix = IsLuckySix(result.Result, bankerTotal);
        result.Description = $"闲{playerTotal} vs 庄{bankerTotal}";

        return result;
    }

    /// <summary>
    /// Narrows the outcome list with third cards that are already known, and a natural gives a
    /// single outcome. A known player card is used only when the player draws. After that, a known
    /// banker card is used when the banker must draw; if it is unknown, all ten banker values are
    /// listed, and if the banker stands a single outcome is returned.
    /// </summary>
    public List<PossibleOutcome> CalculateWithKnownThirdCards(int bankerCard1, int bankerCard2,
        int playerCard1, int playerCard2, int? knownPlayerThird, int? knownBankerThird)
    {
        var bankerTotal = CalculatePoints(bankerCard1, bankerCard2);
        var playerTotal = CalculatePoints(playerCard1, playerCard2);

        bool naturalBanker = bankerTotal is 8 or 9;
        bool naturalPlayer = playerTotal is 8 or 9;

        if (naturalBanker || naturalPlayer)
        {
            var result = DetermineWinner(bankerTotal, playerTotal);
            return new List<PossibleOutcome> { new() { PlayerThirdCard = -1, BankerThirdCard = -1, PlayerTotal = playerTotal, BankerTotal = bankerTotal, Result = result, PlayerDrewThird = false, BankerDrewThird = false } };
        }

        bool pDraws = PlayerDrawsThirdCard(playerTotal);

        if (knownPlayerThird.HasValue && pDraws)
        {
            int pt3 = knownPlayerThird.Value;
            int newPlayerTotal = CalculatePoints(playerCard1, playerCard2, pt3);

            // The banker's rule depends on the known player card, so banker 6 draws only when that
            // card is 6 or 7.
            bool bDraws = BankerDrawsThirdCard(bankerTotal, true, pt3);

            if (bDraws && knownBankerThird.HasValue)
            {
                int bt3 = knownBankerThird.Value;
                int newBankerTotal = CalculatePoints(bankerCard1, bankerCard2, bt3);
                return new List<PossibleOutcome> { CreateOutcome(pt3, bt3, newPlayerTotal, newBankerTotal, true, true) };
            }

            // With the banker card unknown, this returns ten outcomes that share the player's new
            // total and cover banker cards 0–9.
            if (bDraws && !knownBankerThird.HasValue)
            {
                var results = new List<PossibleOutcome>();
                for (int b3 = 0; b3 <= 9; b3++)
                {
                    int bt = CalculatePoints(bankerCard1, bankerCard2, b3);
                    results.Add(CreateOutcome(pt3, b3, newPlayerTotal, bt, true, true));
                }
                return results;
            }

            // Reached when the banker stands on this player card. The banker keeps its two-card
            // total and its third card is recorded as -1.
            return new List<PossibleOutcome> { CreateOutcome(pt3, -1, newPlayerTotal, bankerTotal, true, false) };
        }

        // If the banker stands here, control falls past the next block, which needs an unknown
        // banker card. It then reaches CalculateAllPossibleOutcomes, which yields the single
        // standing outcome.
        if (!pDraws && knownBankerThird.HasValue)
        {
            bool bDraws = BankerDrawsThirdCard(bankerTotal, false, 0);
            if (bDraws)
            {
                int bt3 = knownBankerThird.Value;
                int newBankerTotal = CalculatePoints(bankerCard1, bankerCard2, bt3);
                return new List<PossibleOutcome> { CreateOutcome(-1, bt3, playerTotal, newBankerTotal, false, true) };
            }
        }

        if (!pDraws && !knownBankerThird.HasValue)
        {
            var bDraws = BankerDrawsThirdCard(bankerTotal, false, 0);
            if (bDraws)
            {
                var results = new List<PossibleOutcome>();
                for (int b3 = 0; b3 <= 9; b3++)
                {
                    int bt = CalculatePoints(bankerCard1, bankerCard2, b3);
                    results.Add(CreateOutcome(-1, b3, playerTotal, bt, false, true));
                }
                return results;
            }
            return new List<PossibleOutcome> { new() { PlayerThirdCard = -1, BankerThirdCard = -1, PlayerTotal = playerTotal, BankerTotal = bankerTotal, Result = DetermineWinner(bankerTotal, playerTotal), PlayerDrewThird = false, BankerDrewThird = false } };
        }

        // Also reached when the player draws but its third card is unknown, which enumerates every
        // combination.
        return CalculateAllPossibleOutcomes(bankerCard1, bankerCard2, playerCard1, playerCard2);
    }

    /// <summary>
    /// Enumerates every third-card combination, with each value 0–9 appearing once. The outcomes
    /// are therefore counted equally, not weighted by how often a value occurs in a deck.
    /// </summary>
    public List<PossibleOutcome> CalculateAllPossibleOutcomes(int bankerCard1, int bankerCard2, int playerCard1, int playerCard2)
    {
        var outcomes = new List<PossibleOutcome>();
        var bankerTotal = CalculatePoints(bankerCard1, bankerCard2);
        var playerTotal = CalculatePoints(playerCard1, playerCard2);

        bool naturalBanker = bankerTotal is 8 or 9;
        bool naturalPlayer = playerTotal is 8 or 9;

        // With a natural no cards are drawn, so the list holds exactly one outcome.
        if (naturalBanker || naturalPlayer)
        {
            outcomes.Add(new PossibleOutcome
            {
                PlayerThirdCard = -1,
                BankerThirdCard = -1,
                PlayerTotal = playerTotal,
                BankerTotal = bankerTotal,
                Result = DetermineWinner(bankerTotal, playerTotal),
                PlayerDrewThird = false,
                BankerDrewThird = false
            });
            return outcomes;
        }

        bool playerDrawsThird = PlayerDrawsThirdCard(playerTotal);

        // Player 3 against banker 2 takes this branch. Banker 2 draws for any player card, giving
        // 10 × 10 = 100 outcomes.
        if (playerDrawsThird)
        {
            for (int playerThird = 0; playerThird <= 9; playerThird++)
            {
                int newPlayerTotal = CalculatePoints(playerCard1, playerCard2, playerThird);
                // The banker's rule depends on this player card, so the decision is made inside
                // the loop rather than once.
                bool bankerDrawsThird = BankerDrawsThirdCard(bankerTotal, true, playerThird);

                if (bankerDrawsThird)
                {
                    for (int bankerThird = 0; bankerThird <= 9; bankerThird++)
                    {
                        int newBankerTotal = CalculatePoints(bankerCard1, bankerCard2, bankerThird);
                        outcomes.Add(new PossibleOutcome
                        {
                            PlayerThirdCard = playerThird,
                            BankerThirdCard = bankerThird,
                            PlayerTotal = newPlayerTotal,
                            BankerTotal = newBankerTotal,
                            Result = DetermineWinner(newBankerTotal, newPlayerTotal),
                            PlayerDrewThird = true,
                            BankerDrewThird = true
                        });
                    }
                }
                else
                {
                    outcomes.Add(new PossibleOutcome
                    {
                        PlayerThirdCard = playerThird,
                        BankerThirdCard = -1,
                        PlayerTotal = newPlayerTotal,
                        BankerTotal = bankerTotal,
                        Result = DetermineWinner(bankerTotal, newPlayerTotal),
                        PlayerDrewThird = true,
                        BankerDrewThird = false
                    });
                }
            }
        }
        else
        {
            // When the player stands, the banker's draw does not depend on any player card. The
            // list then holds 10 outcomes if the banker draws and 1 if it does not.
            bool bankerDrawsThird = BankerDrawsThirdCard(bankerTotal, false, 0);

            if (bankerDrawsThird)
            {
                for (int bankerThird = 0; bankerThird <= 9; bankerThird++)
                {
                    int newBankerTotal = CalculatePoints(bankerCard1, bankerCard2, bankerThird);
                    outcomes.Add(new PossibleOutcome
                    {
                        PlayerThirdCard = -1,
                        BankerThirdCard = bankerThird,
                        PlayerTotal = playerTotal,
                        BankerTotal = newBankerTotal,
                        Result = DetermineWinner(newBankerTotal, playerTotal),
                        PlayerDrewThird = false,
                        BankerDrewThird = true
                    });
                }
            }
            else
            {
                outcomes.Add(new PossibleOutcome
                {
                    PlayerThirdCard = -1,
                    BankerThirdCard = -1,
                    PlayerTotal = playerTotal,
                    BankerTotal = bankerTotal,
                    Result = DetermineWinner(bankerTotal, playerTotal),
                    PlayerDrewThird = false,
                    BankerDrewThird = false
                });
            }
        }

        return outcomes;
    }

    /// <summary>
    /// Each count is out of Total, so 100 enumerated outcomes give counts that add to 100. Pair
    /// flags come from the first two cards and do not depend on the list. LuckySixCount reads each
    /// outcome's own IsLuckySix flag.
    /// </summary>
    public ResultSummary SummarizeOutcomes(List<PossibleOutcome> outcomes, int bankerCard1, int bankerCard2, int playerCard1, int playerCard2)
    {
        return new ResultSummary
        {
            Total = outcomes.Count,
            BankerWins = outcomes.Count(o => o.Result == BaccaratResult.BankerWin),
            PlayerWins = outcomes.Count(o => o.Result == BaccaratResult.PlayerWin),
            Ties = outcomes.Count(o => o.Result == BaccaratResult.Tie),
            HasBankerPair = HasPair(bankerCard1, bankerCard2),
            HasPlayerPair = HasPair(playerCard1, playerCard2),
            LuckySixCount = outcomes.Count(o => o.IsLuckySix)
        };
    }

    /// <summary>
    /// Fills the same fields as BuildOutcome but takes Result from DetermineWinner, which is why
    /// this is an instance method.
    /// </summary>
    private PossibleOutcome CreateOutcome(int p3, int b3, int playerTotal, int bankerTotal, bool playerDrew, bool bankerDrew) =>
        new()
        {
            PlayerThirdCard = p3,
            BankerThirdCard = b3,
            PlayerTotal = playerTotal,
            BankerTotal = bankerTotal,
            Result = DetermineWinner(bankerTotal, playerTotal),
            PlayerDrewThird = playerDrew,
            BankerDrewThird = bankerDrew
        };
}
