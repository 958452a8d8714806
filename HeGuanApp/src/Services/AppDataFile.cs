/*
 * Reads and writes one JSON file per name under the user's local application data folder.
 * GameStateStorage and TokenStorageService keep their state through it.
 */
using System.IO;
using System.Text.Json;

namespace HeGuanApp.Services;

/// <summary>
/// %LocalAppData%\HeGuanApp 下的本地 JSON 文件，保存登录与牌局状态，下次启动时读回。
/// </summary>
internal static class AppDataFile
{
    private static string PathOf(string fileName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeGuanApp", fileName);

    /// <summary>A missing or unreadable file gives a fresh object.</summary>
    public static T Load<T>(string fileName) where T : new()
    {
        try
        {
            var path = PathOf(fileName);
            // A file that holds the JSON literal null also gives a fresh object, through the ??
            // fallback.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
        }
        catch
        {
            // 文件损坏时从空白状态开始
        }
        return new T();
    }

    public static void Save<T>(string fileName, T value)
    {
        var path = PathOf(fileName);
        // Creates the HeGuanApp folder on first save; the call does nothing when the folder
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Replaces the whole file with the new content. Unlike Load, any I/O or serialisation
        // exception reaches the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }
}
