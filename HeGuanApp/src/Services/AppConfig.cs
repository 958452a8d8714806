/*
 * Resolves two endpoint URLs from JSON settings files, each computed once on first read and cached
 * for the rest of the process. The candidates are checked in order: the per-user local application
 * data file first, then the file beside the executable, and finally a loopback default. A missing
 * file, unparsable JSON, a non-string value or a blank value makes the loader move on to the next
 * candidate. Values are trimmed of whitespace and trailing slashes, and edits made to the files
 * after first access are not picked up.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace HeGuanApp.Services;

/// <summary>
/// IM 平台根地址：优先读取 %LocalAppData%\HeGuanApp\appsettings.json 中的 ImPlatformBaseUrl，
/// 其次读取与 exe 同目录的 appsettings.json；未配置时用本机默认端口（与 im-platform 的 server.port 一致）。
/// </summary>
public static class AppConfig
{
    /// <summary>
    /// ExecutionAndPublication lets concurrent first readers run the loader only once, and all of
    /// them receive the same string.
    /// </summary>
    private static readonly Lazy<string> ImPlatformBaseUrlLazy = new(LoadImPlatformBaseUrl, LazyThreadSafetyMode.ExecutionAndPublication);

    public static string ImPlatformBaseUrl => ImPlatformBaseUrlLazy.Value;

    /// <summary>独立 WebSocket 推送地址，如 ws://127.0.0.1:8878/im</summary>
    public static string ImWebSocketUrl => ImWebSocketUrlLazy.Value;

    private static readonly Lazy<string> ImWebSocketUrlLazy = new(LoadImWebSocketUrl, LazyThreadSafetyMode.ExecutionAndPublication);

    private static string LoadImPlatformBaseUrl()
    {
        string userPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeGuanApp", "appsettings.json");
        string exeDirPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // The order decides precedence. If the user file lacks the key but the executable-side
        // file has it, the executable-side value is used.
        foreach (string path in new[] { userPath, exeDirPath })
        {
            if (!File.Exists(path))
            {
                continue;
            }

            // Any read or parse failure, including the file vanishing between the existence check
            // and the read, is swallowed and the next path is tried.
            try
            {
                string json = File.ReadAllText(path);
                using JsonDocument doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("ImPlatformBaseUrl", out JsonElement el) && el.ValueKind == JsonValueKind.String)
                {
                    string? u = el.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(u))
                    {
                        return u.TrimEnd('/');
                    }
                }
            }
            catch
            {
                // ignore malformed config
            }
        }

        return "http://127.0.0.1:9999";
    }

    /// <summary>
    /// This loader searches independently for a different key, so the two URLs may come from
    /// different files.
    /// </summary>
    private static string LoadImWebSocketUrl()
    {
        string userPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeGuanApp", "appsettings.json");
        string exeDirPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        foreach (string path in new[] { userPath, exeDirPath })
        {
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                string json = File.ReadAllText(path);
                using JsonDocument doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("ImWebSocketUrl", out JsonElement el) && el.ValueKind == JsonValueKind.String)
                {
                    string? u = el.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(u))
                    {
                        return u.TrimEnd('/');
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        return "ws://127.0.0.1:8878/im";
    }
}
