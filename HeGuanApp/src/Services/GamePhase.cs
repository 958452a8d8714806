namespace HeGuanApp.Services;

/// <summary>一局的阶段：开局 → 封盘 → 开牌，开牌结算后回到开局。</summary>
public enum GamePhase
{
    StartRound,
    CloseBetting,
    RevealCards
}
