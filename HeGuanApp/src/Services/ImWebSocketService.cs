using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace HeGuanApp.Services;

/// <summary>
/// IM 推送（AppConfig.ImWebSocketUrl）：每帧一个 JSON 文本 {"cmd": …, "data": …}。
/// FORCE_LOGOUT（顶号，data 为提示语）与 GROUP_MESSAGE（data 为 GroupMessageVo）以事件抛出。
/// </summary>
public class ImWebSocketService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Captured in ConnectAsync: events are raised on the caller's context (the UI thread in the
    /// program), so handlers can touch windows directly.
    /// </summary>
    private SynchronizationContext? _context;

    /// <summary>账号在别处登录，参数为服务端提示语。</summary>
    public event EventHandler<string>? ForceLogout;

    /// <summary>群消息（新消息或撤回）。</summary>
    public event EventHandler<GroupMessageVo>? GroupMessageReceived;

    /// <summary>
    /// Connects with the stored token and starts the receive loop; without a token it returns.
    /// A failed connect is logged and leaves the service disconnected.
    /// </summary>
    public async Task ConnectAsync()
    {
        var token = ServiceLocator.TokenStorage.GetToken();
        if (string.IsNullOrEmpty(token)) return;

        await DisconnectAsync();
        _context = SynchronizationContext.Current;
        var socket = new ClientWebSocket();
        var cts = new CancellationTokenSource();
        try
        {
            var uri = new Uri($"{AppConfig.ImWebSocketUrl}?accessToken={Uri.EscapeDataString(token)}");
            await socket.ConnectAsync(uri, cts.Token);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"IM WebSocket 连接失败: {ex.Message}");
            socket.Dispose();
            cts.Dispose();
            return;
        }

        _socket = socket;
        _cts = cts;
        _ = Task.Run(() => ReceiveLoopAsync(socket, cts.Token));
    }

    /// <summary>
    /// Graceful sends the close handshake, otherwise the socket is aborted. Safe when not connected,
    /// and never needs the caller's thread, so the UI thread may wait on it.
    /// </summary>
    public async Task DisconnectAsync(bool graceful = false)
    {
        var socket = _socket;
        var cts = _cts;
        _socket = null;
        _cts = null;
        if (socket == null) return;

        try
        {
            if (graceful && socket.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token).ConfigureAwait(false);
            }
            else
            {
                socket.Abort();
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"IM WebSocket 断开异常: {ex.Message}");
        }
        finally
        {
            cts?.Cancel();
            socket.Dispose();
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                if (result.MessageType == WebSocketMessageType.Text)
                    Dispatch(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
            // 连接被关闭
        }
    }

    private void Dispatch(string frame)
    {
        try
        {
            using var doc = JsonDocument.Parse(frame);
            var root = doc.RootElement;
            var cmd = root.TryGetProperty("cmd", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            root.TryGetProperty("data", out var data);
            switch (cmd)
            {
                case "FORCE_LOGOUT":
                    var tip = data.ValueKind == JsonValueKind.String ? data.GetString() ?? "" : "";
                    Raise(() => ForceLogout?.Invoke(this, tip));
                    break;
                case "GROUP_MESSAGE":
                    var msg = data.Deserialize<GroupMessageVo>(JsonOptions);
                    if (msg != null) Raise(() => GroupMessageReceived?.Invoke(this, msg));
                    break;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"IM 推送解析失败: {ex.Message}");
        }
    }

    private void Raise(Action raise)
    {
        if (_context != null) _context.Post(_ => raise(), null);
        else raise();
    }
}
