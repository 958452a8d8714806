/*
 * Request and response shapes for the IM platform's API: user profiles, groups and members, chat
 * messages and quotes, uploads, password changes, paged lists, bet statistics per group and round,
 * and the round settlement request and its reply.
 */
namespace HeGuanApp.Services;

// IM 平台接口的数据对象（JSON camelCase，与 HttpService 的读写一致）。
// Every field is nullable so a partial payload still deserialises.

public class UserInfo
{
    /// <summary>
    /// Every field is nullable, so callers must handle a missing id or name rather than reading a
    /// default.
    /// </summary>
    public long? Id { get; set; }
    public string? UserName { get; set; }
    public string? NickName { get; set; }
    public string? Signature { get; set; }
    public string? HeadImage { get; set; }
    public string? HeadImageThumb { get; set; }
    /// <summary>0 男，1 女</summary>
    public int? Sex { get; set; }
}

public class GroupVo
{
    public long? Id { get; set; }
    public long? OwnerId { get; set; }
    public string? Name { get; set; }
    public string? OwnerName { get; set; }
    public string? NickName { get; set; }
    public string? OwnerUserName { get; set; }
    public string? VideoUrl { get; set; }
    /// <summary>1 客户群</summary>
    public int? KefuIs { get; set; }
    /// <summary>
    /// Quit, IsPaused, Dissolve and IsBanned are nullable bools, so "not sent" differs from false;
    /// callers decide how to treat null.
    /// </summary>
    public bool? Quit { get; set; }
    public bool? IsPaused { get; set; }
    public bool? Dissolve { get; set; }
    public bool? IsBanned { get; set; }
    /// <summary>
    /// Deserialised by System.Text.Json as an ISO 8601 date-time string.
    /// </summary>
    public DateTime? CountdownEndTime { get; set; }
}

public class GroupMessageVo
{
    public long? Id { get; set; }
    public long? GroupId { get; set; }
    public long? SendId { get; set; }
    public string? SendNickName { get; set; }
    public string? Content { get; set; }
    /// <summary>0 文字，1 图片，2 文件，3 语音，4 视频，10 撤回</summary>
    public int? Type { get; set; }
    /// <summary>毫秒时间戳</summary>
    public long? SendTime { get; set; }
    /// <summary>
    /// A short copy of the quoted message (id, sender, type, content), not the full GroupMessageVo.
    /// </summary>
    public QuoteMessageVo? QuoteMessage { get; set; }
    public bool? Receipt { get; set; }
    public bool? ReceiptOk { get; set; }
    public int? ReadedCount { get; set; }
    /// <summary>
    /// Null and an empty list both mean no one is mentioned.
    /// </summary>
    public List<long>? AtUserIds { get; set; }
}

public class QuoteMessageVo
{
    public long? Id { get; set; }
    public long? SendId { get; set; }
    public int? Type { get; set; }
    public string? Content { get; set; }
}

public class GroupMessageSendRequest
{
    /// <summary>
    /// Unlike the response types, the request fields are not nullable. Type uses the same codes as
    /// GroupMessageVo.Type, and QuoteMessageId is left null when nothing is quoted.
    /// </summary>
    public long GroupId { get; set; }
    public int Type { get; set; }
    public string Content { get; set; } = "";
    public long? QuoteMessageId { get; set; }
}

public class GroupMemberVo
{
    public long? UserId { get; set; }
    public string? NickName { get; set; }
    public string? HeadImage { get; set; }
    public bool? Online { get; set; }
}

public class ImageUploadResult
{
    public string? OriginUrl { get; set; }
    public string? ThumbUrl { get; set; }
}

public class UploadVideoResultVo
{
    public string? VideoUrl { get; set; }
    public string? CoverUrl { get; set; }
}

public class ModifyPasswordRequest
{
    public string? OldPassword { get; set; }
    public string? NewPassword { get; set; }
    public string? ConfirmPassword { get; set; }
}

public class PageResultVo<T>
{
    /// <summary>
    /// Only the records are read; any other paging fields in the payload are ignored on
    /// deserialisation.
    /// </summary>
    public List<T>? Records { get; set; }
}

public class GameBetStatsVo
{
    public int? SettledRoundCount { get; set; }
    public decimal? TotalBetAmount { get; set; }
    /// <summary>玩家净输赢</summary>
    public decimal? TotalNetProfit { get; set; }
    /// <summary>平台盈亏</summary>
    public decimal? HouseProfit { get; set; }
    public List<UserBetStatVo>? UserStats { get; set; }
}

public class UserBetStatVo
{
    public long? UserId { get; set; }
    public string? UserNickName { get; set; }
    public string? UserTypeLabel { get; set; }
    public bool? IsRobot { get; set; }
    public long? BetCount { get; set; }
    public decimal? TotalBetAmount { get; set; }
    public decimal? TotalNetProfit { get; set; }
}

public class GameRoundListItemVo
{
    public long? RoundId { get; set; }
    public int? ShoeNumber { get; set; }
    public int? RoundNumber { get; set; }
    public string? ResultLabel { get; set; }
    public decimal? TotalBetAmount { get; set; }
    public decimal? TotalNetProfit { get; set; }
    public int? UserCount { get; set; }
}

public class GameRoundDetailVo
{
    public int? ShoeNumber { get; set; }
    public int? RoundNumber { get; set; }
    public string? ResultLabel { get; set; }
    public decimal? TotalBetAmount { get; set; }
    public decimal? TotalNetProfit { get; set; }
    public decimal? HouseProfit { get; set; }
    public int? UserCount { get; set; }
    public List<UserRoundStatVo>? UserStats { get; set; }
}

/// <summary>
/// Adds the individual bets to the per-user totals inherited from UserBetStatVo.
/// </summary>
public class UserRoundStatVo : UserBetStatVo
{
    public List<BetDetailVo>? Bets { get; set; }
}

public class BetDetailVo
{
    public string? BetType { get; set; }
    public decimal? Amount { get; set; }
    public decimal? NetProfit { get; set; }
    public string? ResultDesc { get; set; }
}

public class GroupBetRecordVo
{
    public long? RoundId { get; set; }
    public int? ShoeNumber { get; set; }
    public int? RoundNumber { get; set; }
    public long? UserId { get; set; }
    public string? UserNickName { get; set; }
    public string? BetType { get; set; }
    public decimal? Amount { get; set; }
    public decimal? NetProfit { get; set; }
}

/// <summary>荷官本地计算后提交的一局结果。</summary>
public class GameRoundSettleRequest
{
    /// <summary>
    /// Filled by BaccaratSettlementService.SettleAsync: the totals and pair flags come from the
    /// analyser, and the cards are the texts as entered, such as "A", "10" or "K".
    /// </summary>
    public long GroupId { get; set; }
    public int ShoeNumber { get; set; }
    public int RoundNumber { get; set; }
    /// <summary>"BANKER"、"PLAYER"、"TIE"</summary>
    public string ResultType { get; set; } = "";
    public int BankerTotal { get; set; }
    public int PlayerTotal { get; set; }
    public bool HasBankerPair { get; set; }
    public bool HasPlayerPair { get; set; }
    /// <summary>
    /// Set by the analyser's own lucky-six rule from the final banker total.
    /// </summary>
    public bool LuckySix { get; set; }
    public List<string> BankerCards { get; set; } = new();
    public List<string> PlayerCards { get; set; } = new();
}

public class GameRoundSettleResult
{
    /// <summary>
    /// Nullable like the other reply fields, so a failed or partial reply can leave it empty.
    /// </summary>
    public long? RoundId { get; set; }
    public string? ResultLabel { get; set; }
}
