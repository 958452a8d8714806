/*
 * Turns one GroupMessageVo into a bindable chat line, mostly fixed at construction. From resolves
 * the display nickname and local send time, then branches on the message type. Recall notices
 * return early with a fixed sentence. Text keeps its content, image/file/audio/video parse their
 * JSON content into URL fields, and other types get a bracketed label. Quote, receipt and @ hints
 * are added next. After construction, only PlainText can change, through UpdateCloseBetCountdown
 * on close-bet messages, which raises PropertyChanged so the countdown text refreshes in the UI.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using HeGuanApp.Services;

namespace HeGuanApp.Views.Controls;

/// <summary>单行会话/群聊消息（含 各 type 富内容与本地化时间）。</summary>
public sealed class GroupChatMessageLineVm : INotifyPropertyChanged
{
    /// <summary>
    /// Set only by From; every derived flag below reads Type, SendId and Id from it, so it must not
    /// be null.
    /// </summary>
    public GroupMessageVo Raw { get; init; } = null!;
    public string NickLine { get; init; } = "";
    public string TimeLine { get; init; } = "";
    private string _plainText = "";
    /// <summary>
    /// Values of Raw.Type; a missing type is treated as text (0), and recall (10) sits outside the
    /// 0–4 content range used by CanQuote.
    /// </summary>
    public const int MessageTypeText = 0;
    public const int MessageTypeImage = 1;
    public const int MessageTypeFile = 2;
    public const int MessageTypeAudio = 3;
    public const int MessageTypeVideo = 4;
    public const int MessageTypeRecall = 10;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so PlainText's setter raises the
    /// event for "PlainText" without naming it.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>当前登录用户 id；外框里「是否自己发的」由 <see cref="IsSelf"/> 判断。</summary>
    public long? CurrentUserId { get; init; }
    /// <summary>
    /// False whenever CurrentUserId is null, so with no logged-in user every line renders as a
    /// peer's message.
    /// </summary>
    public bool IsSelf =>
        CurrentUserId is { } me && Raw.SendId == me;

    /// <summary>昵称首字，供气泡左侧头像圆点展示</summary>
    public string NickInitial
    {
        // Takes the first UTF-16 character of the trimmed nickname; a blank nickname shows "?".
        get { var t = (NickLine ?? "").Trim(); return t.Length == 0 ? "?" : t.Substring(0, 1); }
    }

    // —— 气泡类型判定 ——
    public int MsgType => Raw.Type ?? 0;
    /// <summary>
    /// Each Show*Bubble flag matches exactly one type code, so at most one content bubble is
    /// visible; unknown types match none and show only their text.
    /// </summary>
    public bool IsRecallNotice => MsgType == MessageTypeRecall;
    public bool ShowTextBubble => MsgType == MessageTypeText && !IsRecallNotice;
    public bool ShowImageBubble => MsgType == MessageTypeImage;
    public bool ShowFileBubble => MsgType == MessageTypeFile;
    public bool ShowAudioBubble => MsgType == MessageTypeAudio;
    public bool ShowVideoBubble => MsgType == MessageTypeVideo;

    /// <summary>
    /// 文字类型正文（或系统/已解析的文案）。支持“封盘倒计时接力”：收到封盘广播时更新此值，触发 UI 刷新倒计时秒数。
    /// </summary>
    public string PlainText
    {
        get => _plainText;
        private set
        {
            // Skipping identical values keeps repeated broadcasts with the same remaining seconds
            // from re-rendering the line.
            if (_plainText == value) return;
            _plainText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>是否是封盘通知。</summary>
    public bool IsCloseBetMessage { get; private set; }

    /// <summary>
    /// 重新拼装封盘文案并刷新 <see cref="PlainText"/>。
    /// </summary>
    public void UpdateCloseBetCountdown(int shoe, int round, int remainSeconds)
    {
        // IsCloseBetMessage is only set true in From for text messages whose body
        // GameMessageHelper recognises, so other lines ignore countdown relays.
        if (!IsCloseBetMessage) return;
        PlainText = GameMessageHelper.BuildCloseBetMessageText(shoe, round, remainSeconds);
    }

    /// <summary>图片压缩图 URL（缩略图列表用）</summary>
    public string? ImageThumbUrl { get; init; }
    /// <summary>图片原图 URL（点击放大用）</summary>
    public string? ImageOriginUrl { get; init; }
    /// <summary>文件名（用于展示与判断扩展名）</summary>
    public string? FileName { get; init; }
    /// <summary>文件下载/打开 URL</summary>
    public string? FileUrl { get; init; }
    /// <summary>“12.3 KB” 形式的文件大小，若解析失败则为空</summary>
    public string? FileSizeText { get; init; }
    /// <summary>视频 URL 与封面（可空）</summary>
    public string? VideoUrl { get; init; }
    public string? CoverUrl { get; init; }
    /// <summary>
    /// type=3 正文里 JSON 的 <c>url</c>。
    /// </summary>
    public string? AudioUrl { get; init; }
    /// <summary>是否包含回引消息（用于展示小框）</summary>
    public bool HasQuote { get; init; }
    /// <summary>引用内容预览（通常昵称 + 摘要）</summary>
    public string? QuoteLine { get; init; }
    /// <summary>是否显示「回执消息」标记 / 已读人数</summary>
    public bool HasReceipt { get; init; }
    public string? ReceiptText { get; init; }
    /// <summary>@群成员人数提示</summary>
    public string? AtHint { get; init; }

    /// <summary>非自己发送且非撤回时显示对方昵称。</summary>
    public bool ShowPeerNick => !IsSelf && !IsRecallNotice;
    /// <summary>
    /// Null for blank or non-absolute strings, so a media element bound here receives nothing
    /// rather than a malformed address.
    /// </summary>
    public System.Uri? VideoUri => SafeUri(VideoUrl);
    public System.Uri? AudioUri => SafeUri(AudioUrl);
    /// <summary>服务端确认过的消息才有 id，可做撤回</summary>
    public bool CanRecall => IsSelf && Raw.Id is > 0 && !IsRecallNotice;
    /// <summary>
    /// Unknown types above 4 are excluded along with recall notices and unconfirmed messages.
    /// </summary>
    public bool CanQuote => !IsRecallNotice && Raw.Id is > 0 && MsgType is >= 0 and <= 4;

    /// <summary>
    /// Trims before parsing; a relative path such as "/a.mp4" fails UriKind.Absolute and yields
    /// null.
    /// </summary>
    private static System.Uri? SafeUri(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        return System.Uri.TryCreate(s.Trim(), UriKind.Absolute, out var u) ? u : null;
    }

    /// <summary>
    /// Builds a complete line. The content fields for each type are filled only for that type and
    /// stay null otherwise.
    /// </summary>
    public static GroupChatMessageLineVm From(GroupMessageVo m, long? currentUserId)
    {
        // Falls back to "用户" plus the sender id, e.g. SendId 42 gives "用户42".
        var nick = string.IsNullOrWhiteSpace(m.SendNickName) ? $"用户{m.SendId}" : m.SendNickName!;
        var type = m.Type ?? 0;
        var time = "-";
        // SendTime is Unix epoch milliseconds converted to local time; zero, negative or missing
        // values leave "-".
        if (m.SendTime is > 0)
        {
            try
            {
                var d = DateTimeOffset.FromUnixTimeMilliseconds(m.SendTime.Value)
                    .ToLocalTime();
                time = d.ToString("yyyy-MM-dd HH:mm");
            }
            catch
            {
                // FromUnixTimeMilliseconds throws for values outside the DateTimeOffset range; the
                // raw number is shown instead.
                time = m.SendTime.ToString() ?? "-";
            }
        }

        // —— 撤回：不受 SendId 影响（他人撤回也能显示文案） ——
        if (type == MessageTypeRecall)
        {
            // Recall lines skip content parsing entirely and never set IsCloseBetMessage, so the
            // countdown update ignores them.
            return new GroupChatMessageLineVm
            {
                Raw = m,
                CurrentUserId = currentUserId,
                NickLine = nick,
                TimeLine = time,
                PlainText = $"「{nick}」撤回了一条消息",
                HasQuote = false,
                HasReceipt = false
            };
        }

        // Body stays empty for media types, whose display comes from the URL fields instead.
        string body = "";
        string? imageThumb = null, imageOrigin = null, fileName = null, fileUrl = null, fileSizeText = null, videoUrl = null, coverUrl = null, audioUrl = null;

        switch (type)
        {
            case MessageTypeText:
                body = m.Content ?? "";
                break;
            case MessageTypeImage:
                TryParseImage(m.Content, out imageThumb, out imageOrigin);
                break;
            case MessageTypeFile:
                TryParseFile(m.Content, out fileName, out fileUrl, out var sizeVal);
                fileSizeText = FormatFileSize(sizeVal);
                break;
            case MessageTypeAudio:
                TryParseAudio(m.Content, out audioUrl);
                break;
            case MessageTypeVideo:
                TryParseVideo(m.Content, out videoUrl, out coverUrl);
                break;
            default:
                // Unknown type 7 gives "[类型7] " followed by the raw content; a null content just
                // leaves the label.
                body = "[" + MessageTypeLabel(type) + "] " + (m.Content);
                break;
        }

        string? quoteLine = null;
        bool hasQuote = false;
        // The quote preview is built from the quoted sender's id, not a nickname, followed by a
        // one-line summary.
        if (m.QuoteMessage is { } q)
        {
            hasQuote = true;
            var qn = $"用户{q.SendId}";
            quoteLine = qn + ": " + SummarizeQuote(q);
        }

        string? receiptText = null;
        // Only an explicit true counts; null or false means no receipt marker.
        var hasReceipt = m.Receipt is true;
        if (hasReceipt)
        {
            // Priority: all read, then a positive read count such as "3 人已读", then the generic
            // receipt label.
            if (m.ReceiptOk is true)
                receiptText = "全体已读";
            else if (m.ReadedCount is > 0)
                receiptText = $"{m.ReadedCount} 人已读";
            else
                receiptText = "回执消息";
        }

        string? atHint = null;
        // Shows a count only, e.g. three ids give "@ 3 人"; a null or empty list shows nothing.
        if (m.AtUserIds is { Count: > 0 })
        {
            atHint = $"@ {m.AtUserIds.Count} 人";
        }

        // Only plain text bodies are checked, because media bodies are empty strings here.
        var isClose = type == MessageTypeText && GameMessageHelper.IsCloseBetMessage(body);
        return new GroupChatMessageLineVm
        {
            Raw = m,
            CurrentUserId = currentUserId,
            NickLine = nick,
            TimeLine = time,
            PlainText = body,
            IsCloseBetMessage = isClose,
            ImageThumbUrl = imageThumb,
            ImageOriginUrl = imageOrigin,
            FileName = fileName,
            FileUrl = fileUrl,
            FileSizeText = fileSizeText,
            VideoUrl = videoUrl,
            CoverUrl = coverUrl,
            AudioUrl = audioUrl,
            HasQuote = hasQuote,
            QuoteLine = quoteLine,
            HasReceipt = hasReceipt,
            ReceiptText = receiptText,
            AtHint = atHint
        };
    }

    /// <summary>
    /// Quoted text shows its content verbatim; any other type shows only its bracketed label, e.g.
    /// "[图片]".
    /// </summary>
    private static string SummarizeQuote(QuoteMessageVo q)
    {
        var t = q.Type ?? 0;
        if (t == MessageTypeText) return q.Content ?? "";
        return "[" + MessageTypeLabel(t) + "]";
    }

    /// <summary>
    /// The label is the Chinese type name; unlisted codes give "类型" plus the number.
    /// </summary>
    private static string MessageTypeLabel(int type) => type switch
    {
        MessageTypeText => "文字",
        MessageTypeImage => "图片",
        MessageTypeFile => "文件",
        MessageTypeAudio => "语音",
        MessageTypeVideo => "视频",
        MessageTypeRecall => "撤回",
        _ => $"类型{type}"
    };

    /// <summary>
    /// Null, zero or negative sizes give an empty string, so the size is hidden.
    /// </summary>
    private static string FormatFileSize(long? bytes)
    {
        if (bytes is not { } b || b <= 0) return "";
        // The thresholds are strict: exactly 1048576 bytes gives "1024 KB", 1536 bytes gives "1.5
        // KB", and 1024 bytes gives "1024 B".
        if (b > 1024 * 1024) return $"{Math.Round(b / 1024.0 / 1024.0, 1)} MB";
        if (b > 1024) return $"{Math.Round(b / 1024.0, 1)} KB";
        return $"{b} B";
    }

    /// <summary>
    /// Each field is read only when present as a JSON string, so one missing key leaves just that
    /// output null.
    /// </summary>
    private static void TryParseImage(string? json, out string? thumb, out string? origin)
    {
        thumb = null;
        origin = null;
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            // Invalid JSON throws here and is swallowed, leaving both outputs null and the bubble
            // without images.
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.TryGetProperty("thumbUrl", out var t) && t.ValueKind == JsonValueKind.String) thumb = t.GetString();
            if (r.TryGetProperty("originUrl", out var o) && o.ValueKind == JsonValueKind.String) origin = o.GetString();
        }
        catch
        {
            // 解析失败忽略
        }
    }

    /// <summary>
    /// Outputs are reset first so a parse failure part-way still leaves defined values for the
    /// caller.
    /// </summary>
    private static void TryParseFile(string? json, out string? name, out string? url, out long? size)
    {
        name = null;
        url = null;
        size = null;
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) name = n.GetString();
            if (r.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String) url = u.GetString();
            // Only a numeric "size" is accepted; a quoted number such as "1200" is ignored.
            if (r.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number)
            {
                // Fractional or out-of-range numbers fail TryGetInt64 and leave size null, which
                // formats as an empty size text.
                size = s.TryGetInt64(out var v) ? v : null;
            }
        }
        catch
        {
            // 解析失败忽略，保留为空
        }
    }

    /// <summary>
    /// Same pattern as the image parser, reading the "videoUrl" and "coverUrl" string keys.
    /// </summary>
    private static void TryParseVideo(string? json, out string? videoUrl, out string? coverUrl)
    {
        videoUrl = null;
        coverUrl = null;
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.TryGetProperty("videoUrl", out var v) && v.ValueKind == JsonValueKind.String) videoUrl = v.GetString();
            if (r.TryGetProperty("coverUrl", out var c) && c.ValueKind == JsonValueKind.String) coverUrl = c.GetString();
        }
        catch
        {
            // 解析失败忽略
        }
    }

    /// <summary>语音消息 <c>{"url":"…"}</c>。</summary>
    private static void TryParseAudio(string? json, out string? url)
    {
        // On blank or invalid content the URL stays null, so AudioUri is null too.
        url = null;
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String) url = u.GetString();
        }
        catch
        {
            // 解析失败忽略
        }
    }
}
