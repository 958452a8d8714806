using System.IO;
using Microsoft.Web.WebView2.Core;

namespace HeGuanApp.Views.Controls;

/// <summary>
/// 所有直播器共用一个 WebView2 环境（每个进程创建一次），用户数据放在 %LocalAppData%\HeGuanApp\WebView2。
/// </summary>
public static class FlvPlayerEnvironment
{
    private static Task<CoreWebView2Environment>? _environment;

    /// <summary>Called on the UI thread only, so the first call alone creates the environment.</summary>
    public static Task<CoreWebView2Environment> GetAsync() =>
        _environment ??= CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeGuanApp", "WebView2"));
}
