namespace BaccaratScoreboard.Core.Models
{
    public enum CellType
    {
        /// <summary>
        /// Empty must stay zero, because new cells and unset prediction fields rely on the default
        /// value meaning blank.
        /// </summary>
        Empty = 0,
        BankerWin = 1,      // 庄赢 (红圈 R)
        PlayerWin = 2,      // 闲赢 (蓝圈 B)
        Tie = 3,            // 和 (绿圈 T)
        RedHollow = 4,      // 红空心 (大眼仔-庄)
        BlueHollow = 5,     // 蓝空心 (大眼仔-闲)
        RedSolid = 6,       // 红实心 (小路-庄)
        BlueSolid = 7,      // 蓝实心 (小路-闲)
        RedSlash = 8,       // 红斜线 (蟑螂仔-庄)
        BlueSlash = 9,      // 蓝斜线 (蟑螂仔-闲)
        RedDot = 10,        // 红点 (已被占用)
        BlueDot = 11        // 蓝点 (已被占用)
    }
}
