/*
 * Keeps the last shoe, round and countdown in game-state.json through AppDataFile. The file is
 * read once when the object is created. Each save updates that in-memory copy and then rewrites
 * the whole file, so both values of a pair are saved together.
 */
namespace HeGuanApp.Services;

/// <summary>
/// 上一次开局的靴号、铺号与封盘倒计时，保存在本地文件中供下次开局预选；未保存时均为 0。
/// </summary>
public class GameStateStorage
{
    private const string FileName = "game-state.json";
    private readonly GameStateData _data = AppDataFile.Load<GameStateData>(FileName);

    public int GetLastShoeNumber() => _data.ShoeNumber;

    public int GetLastRoundNumber() => _data.RoundNumber;

    public int GetLastCountdownSeconds() => _data.CountdownSeconds;

    /// <summary>
    /// Shoe and round are written together; the saved countdown is kept because the whole object is
    /// written back.
    /// </summary>
    public void SaveShoeAndRound(int shoeNumber, int roundNumber)
    {
        _data.ShoeNumber = shoeNumber;
        _data.RoundNumber = roundNumber;
        AppDataFile.Save(FileName, _data);
    }

    public void SaveCountdownSeconds(int seconds)
    {
        _data.CountdownSeconds = seconds;
        AppDataFile.Save(FileName, _data);
    }

    private sealed class GameStateData
    {
        public int ShoeNumber { get; set; }
        public int RoundNumber { get; set; }
        public int CountdownSeconds { get; set; }
    }
}
