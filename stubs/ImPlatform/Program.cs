// Stand-in for the IM platform server that HeGuanApp talks to, which cannot be had here. It answers
// every endpoint that HttpService calls, in the {code, message, data} envelope the client parses, from
// in-memory state seeded by seed.json, and pushes events on a WebSocket at /im.
// Start: dotnet run --project stubs/ImPlatform [--http http://127.0.0.1:9999] [--ws http://127.0.0.1:8878]
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ImPlatform;

public static class ImPlatformServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerOptions.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static async Task Main(string[] args)
    {
        string Arg(string name, string fallback) =>
            Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

        var app = Build(Arg("--http", "http://127.0.0.1:9999"), Arg("--ws", "http://127.0.0.1:8878"));
        await app.RunAsync();
    }

    private sealed record Envelope(int Code, string Message, object? Data);

    private static IResult Ok(object? data = null) => Results.Json(new Envelope(200, "成功", data), Json);

    private static IResult Fail(int code, string message) => Results.Json(new Envelope(code, message, null), Json);

    public record LoginRequest(string? UserName, string? Password, int Terminal);
    public record UserUpdateRequest(string? NickName, string? Signature, string? HeadImage, string? HeadImageThumb, int? Sex);
    public record PasswordRequest(string? OldPassword, string? NewPassword, string? ConfirmPassword);
    public record PauseRequest(long GroupId, int? CountdownSeconds);
    public record SendRequest(long GroupId, int Type, string? Content, long? QuoteMessageId);

    /// <summary>Builds the server on the two addresses (HTTP and the push socket); the caller starts it.</summary>
    public static WebApplication Build(string httpUrl, string wsUrl)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(httpUrl, wsUrl);
        var app = builder.Build();
        app.UseWebSockets();

        var state = new PlatformState();
        var hub = new SocketHub(Json);
        var files = new ConcurrentDictionary<string, (byte[] Data, string ContentType)>();

        Account? Caller(HttpContext ctx)
        {
            string? token = ctx.Request.Headers["accessToken"];
            token ??= ctx.Request.Query["accessToken"];
            return state.UserOf(token == null ? null : Uri.UnescapeDataString(token));
        }

        IResult WithUser(HttpContext ctx, Func<Account, IResult> handle) =>
            Caller(ctx) is { } user ? handle(user) : Fail(401, "未登录或登录已过期");

        async Task<IResult> WithUserAsync(HttpContext ctx, Func<Account, Task<IResult>> handle) =>
            Caller(ctx) is { } user ? await handle(user) : Fail(401, "未登录或登录已过期");

        IResult WithGroup(HttpContext ctx, long groupId, Func<Account, Group, IResult> handle) => WithUser(ctx, user =>
        {
            var (group, error) = state.GroupFor(groupId, user.Id);
            return group == null ? Fail(403, error!) : handle(user, group);
        });

        bool ExcludeRobots(HttpContext ctx) => ctx.Request.Query["excludeRobots"] != "false";

        // ---- login and user ----

        app.MapPost("/kefulogin", async (LoginRequest body) =>
        {
            var (account, error) = state.CheckPassword(body.UserName, body.Password);
            if (account == null) return Fail(400, error!);
            await hub.ForceLogoutAsync(account.Id, "您的账号已在其他设备登录，请重新登录。");
            var (accessToken, refreshToken) = state.StartSession(account.Id);
            return Ok(new { accessToken, refreshToken, account.HeGuanIs });
        });

        // Answers the two tokens at the root: RefreshTokenAsync reads them there.
        app.MapGet("/refreshToken", (HttpContext ctx) =>
        {
            string? refresh = ctx.Request.Headers["refreshToken"];
            return state.Refresh(refresh == null ? null : Uri.UnescapeDataString(refresh)) is { } t
                ? Results.Json(new { accessToken = t.AccessToken, refreshToken = t.RefreshToken }, Json)
                : Fail(401, "刷新令牌无效");
        });

        app.MapGet("/user/self", (HttpContext ctx) => WithUser(ctx, u =>
            Ok(new { u.Id, u.UserName, u.NickName, u.Signature, u.HeadImage, u.HeadImageThumb, u.Sex })));

        app.MapPut("/user/update", (UserUpdateRequest body, HttpContext ctx) => WithUser(ctx, u =>
        {
            state.UpdateUser(u, body.NickName, body.Signature, body.HeadImage, body.HeadImageThumb, body.Sex);
            return Ok();
        }));

        app.MapPut("/modifyPwd", (PasswordRequest body, HttpContext ctx) => WithUser(ctx, u =>
            state.ChangePassword(u, body.OldPassword, body.NewPassword, body.ConfirmPassword) is { } error ? Fail(400, error) : Ok()));

        // ---- uploads: kept in memory and served back under /files ----

        async Task<(string? Url, IResult? Error)> StoreUpload(HttpContext ctx)
        {
            if (!ctx.Request.HasFormContentType) return (null, Fail(400, "请上传文件"));
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files["file"] is not { Length: > 0 } file) return (null, Fail(400, "请上传文件"));
            using var data = new MemoryStream();
            await file.CopyToAsync(data);
            var id = Guid.NewGuid().ToString("N");
            files[id] = (data.ToArray(), file.ContentType ?? "application/octet-stream");
            return ($"{ctx.Request.Scheme}://{ctx.Request.Host}/files/{id}/{Uri.EscapeDataString(file.FileName)}", null);
        }

        app.MapGet("/files/{id}/{name}", (string id, string name) =>
            files.TryGetValue(id, out var f) ? Results.Bytes(f.Data, f.ContentType) : Results.NotFound());

        // There is no image scaling here: the thumb URL serves the same picture.
        app.MapPost("/image/upload", (HttpRequest request) => WithUserAsync(request.HttpContext, async _ =>
        {
            var (url, error) = await StoreUpload(request.HttpContext);
            if (error != null) return error;
            var thumb = request.Form.ContainsKey("thumbSize") ? url + "?thumb=1" : null;
            return Ok(new { originUrl = url, thumbUrl = thumb });
        }));

        app.MapPost("/file/upload", (HttpRequest request) => WithUserAsync(request.HttpContext, async _ =>
        {
            var (url, error) = await StoreUpload(request.HttpContext);
            return error ?? Ok(url);
        }));

        // No cover frame is cut from the video.
        app.MapPost("/video/upload", (HttpRequest request) => WithUserAsync(request.HttpContext, async _ =>
        {
            var (url, error) = await StoreUpload(request.HttpContext);
            return error ?? Ok(new { videoUrl = url });
        }));

        // ---- groups ----

        app.MapGet("/group/list", (HttpContext ctx) => WithUser(ctx, u => Ok(state.GroupsOf(u.Id))));

        app.MapGet("/group/find/{id:long}", (long id, HttpContext ctx) => WithGroup(ctx, id, (_, g) => Ok(state.GroupViewOf(g))));

        app.MapPut("/group/pause", (PauseRequest body, HttpContext ctx) => WithGroup(ctx, body.GroupId, (u, g) =>
            state.SetPaused(g, u.Id, true, body.CountdownSeconds) is { } error ? Fail(403, error) : Ok()));

        app.MapPut("/group/resume", (PauseRequest body, HttpContext ctx) => WithGroup(ctx, body.GroupId, (u, g) =>
            state.SetPaused(g, u.Id, false, null) is { } error ? Fail(403, error) : Ok()));

        app.MapGet("/group/members/{id:long}", (long id, HttpContext ctx) => WithGroup(ctx, id, (_, g) => Ok(state.MembersOf(g, hub.IsOnline))));

        // ---- messages ----

        app.MapGet("/message/group/history", (long groupId, int page, int size, HttpContext ctx) =>
            WithGroup(ctx, groupId, (_, _) => Ok(state.History(groupId, page, size))));

        app.MapPost("/message/group/send", async (SendRequest body, HttpContext ctx) =>
        {
            Message? sent = null;
            var result = WithGroup(ctx, body.GroupId, (u, g) =>
            {
                sent = state.AddMessage(g.Id, u.Id, body.Type, body.Content, body.QuoteMessageId);
                return Ok(sent);
            });
            if (sent != null) await hub.PushAsync(state.MemberIds(sent.GroupId), "GROUP_MESSAGE", sent);
            return result;
        });

        app.MapDelete("/message/group/recall/{id:long}", (long id, HttpContext ctx) => WithUserAsync(ctx, async u =>
        {
            var (message, error) = state.Recall(id, u.Id);
            if (message == null) return Fail(403, error!);
            await hub.PushAsync(state.MemberIds(message.GroupId), "GROUP_MESSAGE", message);
            return Ok(message);
        }));

        app.MapPut("/message/group/readed", (long groupId, HttpContext ctx) => WithGroup(ctx, groupId, (_, _) => Ok()));

        // ---- rounds, bets and statistics ----

        app.MapPost("/game/bet/settle", (SettleRequest body, HttpContext ctx) => WithGroup(ctx, body.GroupId, (u, g) =>
        {
            if (g.OwnerId != u.Id) return Fail(403, "只有群主可以结算");
            if (body.ResultType is not ("BANKER" or "PLAYER" or "TIE")) return Fail(400, "结果类型无效");
            var round = state.Settle(g, body);
            return Ok(new { round.RoundId, round.ResultLabel });
        }));

        app.MapGet("/game/bet/group/{id:long}", (long id, int? pageNum, int? pageSize, long? roundId, HttpContext ctx) => WithGroup(ctx, id, (_, _) =>
        {
            var records = state.RoundsOf(id).Where(r => roundId == null || r.RoundId == roundId).Reverse()
                .SelectMany(r => r.Bets.Select(b => new { r.RoundId, r.ShoeNumber, r.RoundNumber, b.UserId, UserNickName = b.NickName, b.BetType, b.Amount, b.NetProfit }));
            return Ok(new { records = Page(records, pageNum, pageSize) });
        }));

        app.MapGet("/game/bet/stats/{id:long}", (long id, HttpContext ctx) => WithGroup(ctx, id, (_, _) =>
        {
            var rounds = state.RoundsOf(id);
            var bets = BetsOf(rounds, ExcludeRobots(ctx)).ToList();
            return Ok(new
            {
                settledRoundCount = rounds.Count,
                totalBetAmount = bets.Sum(b => b.Amount),
                totalNetProfit = bets.Sum(b => b.NetProfit),
                houseProfit = -bets.Sum(b => b.NetProfit),
                userStats = bets.GroupBy(b => b.UserId).Select(u => UserStat(u.ToList(), withBets: false)).ToList(),
            });
        }));

        app.MapGet("/game/bet/round/latest/{id:long}", (long id, HttpContext ctx) => WithGroup(ctx, id, (_, _) =>
            state.RoundsOf(id).LastOrDefault() is { } r ? Ok(RoundDetail(r, ExcludeRobots(ctx))) : Fail(404, "暂无已结算的铺")));

        app.MapGet("/game/bet/round/{roundId:long}", (long roundId, long groupId, HttpContext ctx) => WithGroup(ctx, groupId, (_, _) =>
            state.RoundsOf(groupId).FirstOrDefault(r => r.RoundId == roundId) is { } r ? Ok(RoundDetail(r, ExcludeRobots(ctx))) : Fail(404, "该铺不存在")));

        app.MapGet("/game/bet/settled-rounds/{id:long}", (long id, int? pageNum, int? pageSize, HttpContext ctx) => WithGroup(ctx, id, (_, _) =>
        {
            var excludeRobots = ExcludeRobots(ctx);
            var records = state.RoundsOf(id).AsEnumerable().Reverse().Select(r =>
            {
                var bets = BetsOf([r], excludeRobots).ToList();
                return new
                {
                    r.RoundId, r.ShoeNumber, r.RoundNumber, r.ResultLabel,
                    totalBetAmount = bets.Sum(b => b.Amount),
                    totalNetProfit = bets.Sum(b => b.NetProfit),
                    userCount = bets.Select(b => b.UserId).Distinct().Count(),
                };
            });
            return Ok(new { records = Page(records, pageNum, pageSize) });
        }));

        // The shoe's rounds in order (the latest pageSize), with counts over the whole shoe; without
        // shoeNumber, the shoe of the latest round.
        app.MapGet("/game/bet/roadmap-input/{id:long}", (long id, int? pageSize, int? shoeNumber, HttpContext ctx) => WithGroup(ctx, id, (_, _) =>
        {
            var rounds = state.RoundsOf(id);
            var shoe = shoeNumber ?? rounds.LastOrDefault()?.ShoeNumber;
            var inShoe = rounds.Where(r => r.ShoeNumber == shoe).ToList();
            return Ok(new
            {
                groupId = id,
                shoeNumber = shoe,
                rounds = inShoe.TakeLast(pageSize ?? 200).Select(r => new
                {
                    r.RoundId, r.ShoeNumber, r.RoundNumber, r.ResultType, r.HasBankerPair, r.HasPlayerPair, r.LuckySix,
                    r.BankerTotal, r.PlayerTotal, r.SettleTime,
                }),
                stats = new
                {
                    totalGames = inShoe.Count,
                    bankerWins = inShoe.Count(r => r.ResultType == "BANKER"),
                    playerWins = inShoe.Count(r => r.ResultType == "PLAYER"),
                    tieCount = inShoe.Count(r => r.ResultType == "TIE"),
                    bankerPairCount = inShoe.Count(r => r.HasBankerPair),
                    playerPairCount = inShoe.Count(r => r.HasPlayerPair),
                    luckySixCount = inShoe.Count(r => r.LuckySix),
                },
            });
        }));

        // ---- push socket ----

        app.Map("/im", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || Caller(ctx) is not { } user)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await hub.RunAsync(user.Id, socket);
        });

        return app;
    }

    private static IEnumerable<Bet> BetsOf(IEnumerable<Round> rounds, bool excludeRobots) =>
        rounds.SelectMany(r => r.Bets).Where(b => !(excludeRobots && b.IsRobot));

    private static List<T> Page<T>(IEnumerable<T> items, int? pageNum, int? pageSize) =>
        items.Skip((Math.Max(1, pageNum ?? 1) - 1) * (pageSize ?? 50)).Take(pageSize ?? 50).ToList();

    private static Dictionary<string, object?> UserStat(List<Bet> bets, bool withBets)
    {
        var first = bets[0];
        var stat = new Dictionary<string, object?>
        {
            ["userId"] = first.UserId,
            ["userNickName"] = first.NickName,
            ["userTypeLabel"] = first.IsRobot ? "机器人" : "客户",
            ["isRobot"] = first.IsRobot,
            ["betCount"] = bets.Count,
            ["totalBetAmount"] = bets.Sum(b => b.Amount),
            ["totalNetProfit"] = bets.Sum(b => b.NetProfit),
        };
        if (withBets)
            stat["bets"] = bets.Select(b => new { b.BetType, b.Amount, b.NetProfit, b.ResultDesc }).ToList();
        return stat;
    }

    private static object RoundDetail(Round r, bool excludeRobots)
    {
        var bets = BetsOf([r], excludeRobots).ToList();
        return new
        {
            r.ShoeNumber, r.RoundNumber, r.ResultLabel,
            totalBetAmount = bets.Sum(b => b.Amount),
            totalNetProfit = bets.Sum(b => b.NetProfit),
            houseProfit = -bets.Sum(b => b.NetProfit),
            userCount = bets.Select(b => b.UserId).Distinct().Count(),
            userStats = bets.GroupBy(b => b.UserId).Select(u => UserStat(u.ToList(), withBets: true)).ToList(),
        };
    }
}
