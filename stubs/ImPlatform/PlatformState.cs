// Stand-in for the IM platform server: in-memory accounts, sessions, groups, chat and settled rounds,
// seeded from seed.json. Nothing is kept when the process ends.
using System.Text.Json;

namespace ImPlatform;

public class Account
{
    public long Id { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string NickName { get; set; } = "";
    public int HeGuanIs { get; set; }
    public string? Signature { get; set; }
    public string? HeadImage { get; set; }
    public string? HeadImageThumb { get; set; }
    public int Sex { get; set; }
}

public class Member
{
    public long UserId { get; set; }
    public string? NickName { get; set; }
    public bool IsRobot { get; set; }
    /// <summary>Standing bet settled with every round: 庄、闲、和、庄对、闲对、幸运六; null for none.</summary>
    public string? BetType { get; set; }
    public decimal Amount { get; set; }
}

public class Group
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public long OwnerId { get; set; }
    public int KefuIs { get; set; }
    public string? VideoUrl { get; set; }
    public bool IsPaused { get; set; }
    public DateTime? CountdownEndTime { get; set; }
    public List<Member> Members { get; set; } = [];
}

public class Message
{
    public long Id { get; set; }
    public long GroupId { get; set; }
    public long SendId { get; set; }
    public string? SendNickName { get; set; }
    public int Type { get; set; }
    public string? Content { get; set; }
    public long SendTime { get; set; }
    public object? QuoteMessage { get; set; }
}

public record Bet(long UserId, string NickName, bool IsRobot, string BetType, decimal Amount, decimal NetProfit, string ResultDesc);

public record Round(long RoundId, long GroupId, int ShoeNumber, int RoundNumber, string ResultType, int BankerTotal, int PlayerTotal,
    bool HasBankerPair, bool HasPlayerPair, bool LuckySix, DateTime SettleTime, List<Bet> Bets)
{
    public string ResultLabel =>
        (ResultType switch { "BANKER" => "庄", "PLAYER" => "闲", _ => "和" }) +
        (HasBankerPair ? " 庄对" : "") + (HasPlayerPair ? " 闲对" : "") + (LuckySix ? " 幸运六" : "");
}

public class SettleRequest
{
    public long GroupId { get; set; }
    public int ShoeNumber { get; set; }
    public int RoundNumber { get; set; }
    public string? ResultType { get; set; }
    public int BankerTotal { get; set; }
    public int PlayerTotal { get; set; }
    public bool HasBankerPair { get; set; }
    public bool HasPlayerPair { get; set; }
    public bool LuckySix { get; set; }
    public List<string>? BankerCards { get; set; }
    public List<string>? PlayerCards { get; set; }
}

/// <summary>
/// All state behind one lock; every method that reads or changes it takes the lock.
/// </summary>
public class PlatformState
{
    private readonly object _lock = new();
    private readonly List<Account> _accounts;
    private readonly List<Group> _groups;
    private readonly List<Message> _messages = [];
    private readonly List<Round> _rounds = [];
    private readonly Dictionary<string, long> _accessTokens = new();
    private readonly Dictionary<string, long> _refreshTokens = new();
    private long _nextMessageId = 1;
    private long _nextRoundId = 1;

    private sealed class Seed
    {
        public List<Account> Accounts { get; set; } = [];
        public List<Group> Groups { get; set; } = [];
        public List<Message> Messages { get; set; } = [];
    }

    public PlatformState()
    {
        using var stream = typeof(PlatformState).Assembly.GetManifestResourceStream("seed.json")!;
        var seed = JsonSerializer.Deserialize<Seed>(stream, JsonSerializerOptions.Web)!;
        _accounts = seed.Accounts;
        _groups = seed.Groups;
        foreach (var m in seed.Messages)
            AddMessage(m.GroupId, m.SendId, m.Type, m.Content, null);
    }

    // ---- accounts and sessions ----

    public (Account? Account, string? Error) CheckPassword(string? userName, string? password)
    {
        lock (_lock)
        {
            var account = _accounts.FirstOrDefault(a => a.UserName == userName);
            return account == null || account.Password != password ? (null, "用户名或密码错误") : (account, null);
        }
    }

    /// <summary>A new login ends the user's earlier session: its tokens stop working.</summary>
    public (string AccessToken, string RefreshToken) StartSession(long userId)
    {
        lock (_lock) return NewTokens(userId);
    }

    /// <summary>Swaps a refresh token for a new pair; null when it is unknown.</summary>
    public (string AccessToken, string RefreshToken)? Refresh(string? refreshToken)
    {
        lock (_lock)
            return refreshToken != null && _refreshTokens.TryGetValue(refreshToken, out var userId) ? NewTokens(userId) : null;
    }

    private (string AccessToken, string RefreshToken) NewTokens(long userId)
    {
        foreach (var tokens in new[] { _accessTokens, _refreshTokens })
            foreach (var t in tokens.Where(kv => kv.Value == userId).Select(kv => kv.Key).ToList()) tokens.Remove(t);
        var (access, refresh) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        _accessTokens[access] = userId;
        _refreshTokens[refresh] = userId;
        return (access, refresh);
    }

    public Account? UserOf(string? accessToken)
    {
        lock (_lock)
            return accessToken != null && _accessTokens.TryGetValue(accessToken, out var id) ? _accounts.First(a => a.Id == id) : null;
    }

    public void UpdateUser(Account user, string? nickName, string? signature, string? headImage, string? headImageThumb, int? sex)
    {
        lock (_lock)
        {
            if (!string.IsNullOrWhiteSpace(nickName)) user.NickName = nickName;
            user.Signature = signature;
            user.HeadImage = headImage;
            user.HeadImageThumb = headImageThumb;
            if (sex is 0 or 1) user.Sex = sex.Value;
        }
    }

    public string? ChangePassword(Account user, string? oldPassword, string? newPassword, string? confirmPassword)
    {
        lock (_lock)
        {
            if (user.Password != oldPassword) return "原密码错误";
            if (string.IsNullOrEmpty(newPassword) || newPassword != confirmPassword) return "两次输入的密码不一致";
            user.Password = newPassword;
            return null;
        }
    }

    // ---- groups ----

    private static bool IsMember(Group g, long userId) => g.OwnerId == userId || g.Members.Any(m => m.UserId == userId);

    private string NickNameOf(long userId, Group? group = null) =>
        _accounts.FirstOrDefault(a => a.Id == userId)?.NickName
        ?? group?.Members.FirstOrDefault(m => m.UserId == userId)?.NickName
        ?? $"用户{userId}";

    private object GroupView(Group g)
    {
        var owner = _accounts.FirstOrDefault(a => a.Id == g.OwnerId);
        return new
        {
            g.Id, g.OwnerId, g.Name, OwnerName = owner?.NickName, OwnerUserName = owner?.UserName, g.VideoUrl, g.KefuIs,
            Quit = false, g.IsPaused, Dissolve = false, IsBanned = false, g.CountdownEndTime,
        };
    }

    public List<object> GroupsOf(long userId)
    {
        lock (_lock) return _groups.Where(g => IsMember(g, userId)).Select(GroupView).ToList();
    }

    /// <summary>The group when the user is in it, else null with the reason.</summary>
    public (Group? Group, string? Error) GroupFor(long groupId, long userId)
    {
        lock (_lock)
        {
            var g = _groups.FirstOrDefault(x => x.Id == groupId);
            if (g == null) return (null, "群不存在");
            return IsMember(g, userId) ? (g, null) : (null, "您不在该群中");
        }
    }

    public object GroupViewOf(Group g)
    {
        lock (_lock) return GroupView(g);
    }

    public string? SetPaused(Group g, long userId, bool paused, int? countdownSeconds)
    {
        lock (_lock)
        {
            if (g.OwnerId != userId) return "只有群主可以暂停或恢复投注";
            g.IsPaused = paused;
            g.CountdownEndTime = paused && countdownSeconds > 0 ? DateTime.Now.AddSeconds(countdownSeconds.Value) : null;
            return null;
        }
    }

    public List<object> MembersOf(Group g, Func<long, bool> online)
    {
        lock (_lock)
        {
            var ids = new[] { g.OwnerId }.Concat(g.Members.Select(m => m.UserId)).Distinct();
            return ids.Select(id => (object)new { UserId = id, NickName = NickNameOf(id, g), Online = online(id) }).ToList();
        }
    }

    /// <summary>Ids of everyone in the group, who receive its pushed messages.</summary>
    public List<long> MemberIds(long groupId)
    {
        lock (_lock)
        {
            var g = _groups.First(x => x.Id == groupId);
            return new[] { g.OwnerId }.Concat(g.Members.Select(m => m.UserId)).Distinct().ToList();
        }
    }

    // ---- messages ----

    public Message AddMessage(long groupId, long sendId, int type, string? content, long? quoteMessageId)
    {
        lock (_lock)
        {
            var group = _groups.First(g => g.Id == groupId);
            var quoted = _messages.FirstOrDefault(m => m.Id == quoteMessageId && m.GroupId == groupId);
            var message = new Message
            {
                Id = _nextMessageId++,
                GroupId = groupId,
                SendId = sendId,
                SendNickName = NickNameOf(sendId, group),
                Type = type,
                Content = content,
                SendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                QuoteMessage = quoted == null ? null : new { quoted.Id, quoted.SendId, quoted.Type, quoted.Content },
            };
            _messages.Add(message);
            return message;
        }
    }

    /// <summary>Page 1 holds the newest messages; each page is returned oldest first.</summary>
    public List<Message> History(long groupId, int page, int size)
    {
        lock (_lock)
        {
            var all = _messages.Where(m => m.GroupId == groupId).ToList();
            var skip = Math.Max(0, page - 1) * size;
            return all.AsEnumerable().Reverse().Skip(skip).Take(size).Reverse().ToList();
        }
    }

    /// <summary>Only the sender may recall; the message becomes type 10.</summary>
    public (Message? Message, string? Error) Recall(long messageId, long userId)
    {
        lock (_lock)
        {
            var m = _messages.FirstOrDefault(x => x.Id == messageId);
            if (m == null) return (null, "消息不存在");
            if (m.SendId != userId) return (null, "只能撤回自己发送的消息");
            m.Type = 10;
            return (m, null);
        }
    }

    // ---- rounds and bets ----

    /// <summary>
    /// Stores the round and settles every member's standing bet: 庄 1:1 (1:2 on a banker six), 闲 1:1,
    /// both returned on a tie; 和 8:1; 庄对、闲对 11:1; 幸运六 12:1 with two banker cards, 20:1 with three.
    /// </summary>
    public Round Settle(Group g, SettleRequest r)
    {
        lock (_lock)
        {
            var bankerCards = r.BankerCards?.Count ?? 2;
            var bets = g.Members.Where(m => m.BetType != null).Select(m =>
            {
                var net = NetOf(m.BetType!, m.Amount, r, bankerCards);
                return new Bet(m.UserId, NickNameOf(m.UserId, g), m.IsRobot, m.BetType!, m.Amount, net,
                    net > 0 ? "赢" : net < 0 ? "输" : "退回");
            }).ToList();
            var round = new Round(_nextRoundId++, g.Id, r.ShoeNumber, r.RoundNumber, r.ResultType!, r.BankerTotal, r.PlayerTotal,
                r.HasBankerPair, r.HasPlayerPair, r.LuckySix, DateTime.Now, bets);
            _rounds.Add(round);
            return round;
        }
    }

    private static decimal NetOf(string betType, decimal amount, SettleRequest r, int bankerCards) => betType switch
    {
        "庄" => r.ResultType switch { "BANKER" => r.LuckySix ? amount / 2 : amount, "TIE" => 0, _ => -amount },
        "闲" => r.ResultType switch { "PLAYER" => amount, "TIE" => 0, _ => -amount },
        "和" => r.ResultType == "TIE" ? amount * 8 : -amount,
        "庄对" => r.HasBankerPair ? amount * 11 : -amount,
        "闲对" => r.HasPlayerPair ? amount * 11 : -amount,
        "幸运六" => r.LuckySix ? amount * (bankerCards > 2 ? 20 : 12) : -amount,
        _ => 0,
    };

    public List<Round> RoundsOf(long groupId)
    {
        lock (_lock) return _rounds.Where(x => x.GroupId == groupId).ToList();
    }
}
