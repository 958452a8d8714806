namespace BaccaratScoreboard.Core.Models
{
    /// <summary>
    /// Every field defaults to CellType.Empty, which stands for "no prediction" when the derived
    /// chart cannot be computed.
    /// </summary>
    public class PredictionResult
    {
        /// <summary>
        /// 预测：如果下一局庄赢(红)，大眼仔颜色
        /// </summary>
        public CellType BigEyeIfBanker { get; set; }

        /// <summary>
        /// 预测：如果下一局庄赢(红)，小路颜色
        /// </summary>
        public CellType SmallRoadIfBanker { get; set; }

        /// <summary>
        /// 预测：如果下一局庄赢(红)，蟑螂仔颜色
        /// </summary>
        public CellType CockroachIfBanker { get; set; }

        /// <summary>
        /// 预测：如果下一局闲赢(蓝)，大眼仔颜色
        /// </summary>
        public CellType BigEyeIfPlayer { get; set; }

        /// <summary>
        /// 预测：如果下一局闲赢(蓝)，小路颜色
        /// </summary>
        public CellType SmallRoadIfPlayer { get; set; }

        /// <summary>
        /// 预测：如果下一局闲赢(蓝)，蟑螂仔颜色
        /// </summary>
        public CellType CockroachIfPlayer { get; set; }
    }
}
