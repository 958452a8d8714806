/*
 * Records one hand's outcome with its pair and lucky-six flags, and renders it as a short Chinese
 * label.
 */
namespace BaccaratScoreboard.Core.Models
{
    public class GameResult
    {
        public int GameNumber { get; set; }
        public ResultType Result { get; set; }
        public bool BankerPair { get; set; }
        public bool PlayerPair { get; set; }
        public bool LuckySix { get; set; }
        public int BankerPoints { get; set; }
        public int PlayerPoints { get; set; }

        /// <summary>
        /// The point totals are not set here and stay 0 until assigned.
        /// </summary>
        public GameResult(ResultType result, bool bankerPair = false, bool playerPair = false, bool luckySix = false)
        {
            Result = result;
            BankerPair = bankerPair;
            PlayerPair = playerPair;
            LuckySix = luckySix;
        }

        public override string ToString()
        {
            // Any value other than Banker or Player, Tie included, falls to the tie label.
            string text = Result switch
            {
                ResultType.Banker => "庄",
                ResultType.Player => "闲",
                _ => "和"
            };

            // Each set flag adds a space and its label, so Banker with a banker pair gives "庄 庄对".
            return text +
                (BankerPair ? " 庄对" : "") +
                (PlayerPair ? " 闲对" : "") +
                (LuckySix ? " 幸运六" : "");
        }
    }
}
