/*
 * Plays a live video stream inside an embedded WebView2 page. On first load the control gets a
 * WebView2 environment, initializes the browser core, turns off its browser chrome, and navigates
 * to an HTML string with the bundled mpegts.js script inlined. Once that navigation succeeds, both
 * the navigation handler and every later StreamUrl change call PlayCurrent. PlayCurrent toggles
 * the native mask and runs the page's window.playStream or window.destroy. The page decodes .flv
 * URLs with mpegts.js and reconnects with growing delays; any other URL goes straight to the video
 * element. The _navReady flag gates every script call, because those page functions exist only
 * after the page has loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using HeGuanApp.Services;

namespace HeGuanApp.Views.Controls
{
    /// <summary>
    /// 直播器：WebView2 承载 mpegts.js 解码 FLV（默认配置 + 失速重连）。
    /// </summary>
    public partial class FlvPlayerControl : UserControl
    {
        /// <summary>直播流地址（http://…*.flv 或 *.m3u8）；为空则显示静音遮罩并停播。</summary>
        public string StreamUrl
        {
            get => (string)GetValue(StreamUrlProperty);
            set => SetValue(StreamUrlProperty, value);
        }

        /// <summary>
        /// The default is null, and the change callback runs on every new value. A change made
        /// before the page is ready still updates the mask.
        /// </summary>
        public static readonly DependencyProperty StreamUrlProperty =
            DependencyProperty.Register(nameof(StreamUrl), typeof(string), typeof(FlvPlayerControl),
                new PropertyMetadata(null, OnStreamUrlChanged));

        public FlvPlayerControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// True only while the last navigation succeeded. While it is false, no script is sent,
        /// because window.playStream and window.destroy are not yet defined.
        /// </summary>
        private bool _navReady;

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree. The core then
            // already exists, so playback is restarted instead of initializing a second time.
            if (PlayerWebView.CoreWebView2 != null)
            {
                if (_navReady) PlayCurrent();
                return;
            }

            try
            {
                var env = await FlvPlayerEnvironment.GetAsync();
                // Any failure from getting the environment through to navigation lands in the
                // catch, which leaves only the mask with an error text.
                await PlayerWebView.EnsureCoreWebView2Async(env);
                var core = PlayerWebView.CoreWebView2;
                // The handler is attached before NavigateToString, so the completion of that first
                // navigation is not missed.
                core.NavigationCompleted += OnNavCompleted;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.NavigateToString(BuildHtml());
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[FlvPlayer] init failed: " + ex);
                NoStreamText.Text = "播放器初始化失败";
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stopping the page player closes the stream and cancels its timers. The core itself
            // stays alive, so a later Loaded can resume through PlayCurrent.
            if (_navReady && PlayerWebView.CoreWebView2 != null)
                PlayerWebView.CoreWebView2.ExecuteScriptAsync("if(window.destroy){window.destroy();}");
        }

        private void OnNavCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _navReady = e.IsSuccess;
            if (_navReady) PlayCurrent();
        }

        private static void OnStreamUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FlvPlayerControl c) c.PlayCurrent();
        }

        private void PlayCurrent()
        {
            var url = string.IsNullOrWhiteSpace(StreamUrl) ? null : StreamUrl.Trim();
            UpdateMask(url);
            if (!_navReady || PlayerWebView.CoreWebView2 == null) return;

            string script = url == null
                ? "if(window.destroy){window.destroy();}"
                : "if(window.playStream){window.playStream(" + JsonSerializer.Serialize(url) + ");}";
            PlayerWebView.CoreWebView2.ExecuteScriptAsync(script);
        }

        private void UpdateMask(string url)
        {
            // The mask reflects only whether a URL is set, not whether playback works. Connection
            // and retry status are shown inside the page instead.
            NoStreamMask.Visibility = string.IsNullOrWhiteSpace(url) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 页面骨架 + 播放脚本；mpegts.js 作为内嵌资源注入（避免打包时遗漏加载失败）。
        /// </summary>
        private static string BuildHtml()
        {
            var mpegts = ReadEmbeddedMpegts();
            // The marker sits inside a script tag in the template. If the resource is missing, an
            // empty string is inserted, mpegts stays undefined, and playStream reports FLV as
            // unsupported.
            return HtmlTemplate.Replace("/*__MPEGTS__*/", mpegts);
        }

        private static string ReadEmbeddedMpegts()
        {
            var asm = Assembly.GetExecutingAssembly();
            // Manifest resource names carry a namespace prefix, so the first name ending in
            // "mpegts.js" (any case) is used.
            var name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("mpegts.js", StringComparison.OrdinalIgnoreCase));
            if (name == null) return "";
            using var s = asm.GetManifestResourceStream(name);
            if (s == null) return "";
            using var r = new StreamReader(s);
            return r.ReadToEnd();
        }

        /// <summary>
        /// The retry delay is min(1000 × attempts, 10000) ms: the third retry waits 3 s and the
        /// twelfth waits 10 s. The attempts counter is reset only by playStream. The stop flag set
        /// by destroy prevents pending timers or events from restarting playback. The regex matches
        /// "a.flv?x=1" but not "a.m3u8", which goes to v.src instead. The watchdog treats
        /// readyState below 3 after 8 s as stalled.
        /// </summary>
        private const string HtmlTemplate = @"<!DOCTYPE html><html><head><meta charset=""utf-8"">
<style>html,body{margin:0;padding:0;height:100%;background:#000;overflow:hidden}video{width:100%;height:100%;object-fit:contain;background:#000}#status{position:absolute;inset:0;display:none;align-items:center;justify-content:center;color:#cfd8dc;font-size:14px;background:rgba(0,0,0,.35);pointer-events:none}</style>
</head><body>
<video id=""v"" autoplay muted playsinline></video>
<div id=""status""></div>
<script>/*__MPEGTS__*/</script>
<script>
(function(){
  var player=null, stop=true, attempts=0, retryTimer=null, watchTimer=null;
  var v=document.getElementById('v');
  function setStatus(t){ var el=document.getElementById('status'); if(!el)return; el.textContent=t; el.style.display=t?'flex':'none'; }
  function clearWatch(){ if(watchTimer){clearTimeout(watchTimer);watchTimer=null;} }
  function clearRetry(){ if(retryTimer){clearTimeout(retryTimer);retryTimer=null;} }
  function destroyPlayer(){
    clearWatch(); clearRetry();
    if(player){ try{player.pause();player.unload();player.destroy();}catch(e){} player=null; }
    if(v){ try{v.pause();v.removeAttribute('src');v.load();}catch(e){} }
  }
  function scheduleRetry(url){
    if(stop){ return; }
    destroyPlayer();
    attempts++;
    var delay=Math.min(1000*attempts,10000);
    setStatus(delay/1000+' 秒后重连('+attempts+')…');
    retryTimer=setTimeout(function(){ startFlv(url); }, delay);
  }
  function startFlv(url){
    if(stop){ return; }
    destroyPlayer();
    setStatus(attempts===0?'连接中…':'重连中('+attempts+')…');
    var p=mpegts.createPlayer({type:'flv',isLive:true,url:url}); // 默认配置，对齐 im-web loadFlvVideo
    player=p;
    p.attachMediaElement(v);
    p.on(mpegts.Events.ERROR,function(t,d){ console.error('flv err',t,d); scheduleRetry(url); });
    p.on(mpegts.Events.LOADING_COMPLETE,function(){ scheduleRetry(url); }); // 直播不应结束，结束即重连
    p.load();
    // 对齐 im-web：load 后立即 play 并容忍失败；canplay 兜底再 play 一次，规避“play 被 load 打断”导致黑屏
    v.play().catch(function(){});
    v.addEventListener('canplay',function(){ if(!stop){ v.play().catch(function(){}); } },{once:true});
    // 看门狗：8 秒内未进入 playing 则判定卡黑屏，触发重连
    clearWatch();
    watchTimer=setTimeout(function(){ if(v.readyState<3 && !stop){ scheduleRetry(url); } },8000);
    // 真正开始播放时清掉“连接中…”遮罩，并清掉看门狗
    v.addEventListener('playing',function(){ clearWatch(); setStatus(''); },{once:true});
  }
  function playStream(url){
    stop=false; attempts=0;
    destroyPlayer();
    if(!url){ setStatus(''); return; }
    if(/\.flv(\?|#|$)/i.test(url)){
      if(typeof mpegts==='undefined'||!mpegts.isSupported()){ setStatus('播放器不支持 FLV'); return; }
      startFlv(url);
    } else {
      setStatus('');
      v.src=url;
      v.play().catch(function(){});
    }
  }
  function destroy(){ stop=true; destroyPlayer(); setStatus(''); }
  window.playStream=playStream;
  window.destroy=destroy;
})();
</script>
</body></html>";
    }
}
