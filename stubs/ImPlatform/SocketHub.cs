// Stand-in for the IM platform server: the push socket. One JSON text frame an event,
// {"cmd":"FORCE_LOGOUT","data":"<tip>"} or {"cmd":"GROUP_MESSAGE","data":<message>}.
using System.Net.WebSockets;
using System.Text.Json;

namespace ImPlatform;

public class SocketHub
{
    private sealed class Connection(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private readonly object _lock = new();
    private readonly Dictionary<long, List<Connection>> _connections = new();
    private readonly JsonSerializerOptions _json;

    public SocketHub(JsonSerializerOptions json)
    {
        _json = json;
    }

    public bool IsOnline(long userId)
    {
        lock (_lock) return _connections.TryGetValue(userId, out var list) && list.Count > 0;
    }

    /// <summary>Keeps the socket registered for the user until the client closes it.</summary>
    public async Task RunAsync(long userId, WebSocket socket)
    {
        var connection = new Connection(socket);
        lock (_lock)
        {
            if (!_connections.TryGetValue(userId, out var list)) _connections[userId] = list = [];
            list.Add(connection);
        }

        var buffer = new byte[1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (WebSocketException)
        {
            // 客户端断开
        }
        finally
        {
            lock (_lock) _connections[userId].Remove(connection);
        }
    }

    public Task PushAsync(IEnumerable<long> userIds, string cmd, object data) =>
        Task.WhenAll(ConnectionsOf(userIds).Select(c => SendAsync(c, cmd, data, close: false)));

    /// <summary>Tells each open socket of the user that it was logged in elsewhere, then closes it.</summary>
    public Task ForceLogoutAsync(long userId, string tip) =>
        Task.WhenAll(ConnectionsOf([userId]).Select(c => SendAsync(c, "FORCE_LOGOUT", tip, close: true)));

    private List<Connection> ConnectionsOf(IEnumerable<long> userIds)
    {
        lock (_lock)
            return userIds.SelectMany(id => _connections.TryGetValue(id, out var list) ? list : []).ToList();
    }

    private async Task SendAsync(Connection c, string cmd, object data, bool close)
    {
        var frame = JsonSerializer.SerializeToUtf8Bytes(new { cmd, data }, _json);
        await c.SendLock.WaitAsync();
        try
        {
            await c.Socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
            if (close)
                await c.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "logged in elsewhere", CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            // 连接已断开
        }
        finally
        {
            c.SendLock.Release();
        }
    }
}
