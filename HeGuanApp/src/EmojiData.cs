/*
 * Maps emoji text codes to their position in a fixed name list, and turns that position into a
 * pack URI for a GIF under Assets/Emoji. The result comes either as a plain string or as a 24x24
 * WPF Image wrapped in an InlineUIContainer. Both lookups first strip '#' and ';', so "#微笑;" finds
 * the same entry as "微笑".
 */
using System;

using System.Windows.Media.Imaging;

namespace HeGuanApp
{
    /// <summary>
    /// 表情数据管理类
    /// </summary>
    public static class EmojiData
    {
        /// <summary>
        /// The array index is the GIF file name, so inserting or reordering entries changes which
        /// image every later name shows; the first entry loads 0.gif.
        /// </summary>
        public static readonly string[] EmoTextList =
        [
            "憨笑", "媚眼", "开心", "坏笑", "可怜", "爱心", "笑哭", "拍手", "惊喜", "打气",
            "大哭", "流泪", "饥饿", "难受", "健身", "示爱", "色色", "眨眼", "暴怒", "惊恐",
            "思考", "头晕", "大吐", "酷笑", "翻滚", "享受", "鼻涕", "快乐", "雀跃", "微笑",
            "贪婪", "红心", "粉心", "星星", "大火", "眼睛", "音符", "叹号", "问号", "绿叶",
            "燃烧", "喇叭", "警告", "信封", "房子", "礼物", "点赞", "举手", "喝彩", "点头",
            "摇头", "偷瞄", "庆祝", "疾跑", "打滚", "惊吓", "起跳"
        ];

        public static InlineEmojiTextBlock? TextToImage(string emoText)
        {
            // Every '#' and ';' anywhere in the text is removed, not only at the ends; text that
            // still matches no entry yields null.
            string cleanText = emoText.Replace("#", "").Replace(";", "");
            int idx = Array.IndexOf(EmoTextList, cleanText);
            if (idx < 0) return null;

            var img = new System.Windows.Controls.Image
            {
                Width = 24,
                Height = 24,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Source = new BitmapImage(new System.Uri($"pack://application:,,,/Assets/Emoji/{idx}.gif", System.UriKind.Absolute))
            };
            var imgBlock = new System.Windows.Documents.InlineUIContainer(img);
            // The unmodified emoText is kept alongside the image, so callers still have the
            // original token.
            return new(imgBlock, emoText);
        }

        public static string TextToUrl(string emoText)
        {
            string cleanText = emoText.Replace("#", "").Replace(";", "");
            int idx = Array.IndexOf(EmoTextList, cleanText);
            // Unknown names give an empty string rather than null.
            if (idx < 0) return "";

            return $"pack://application:,,,/Assets/Emoji/{idx}.gif";
        }
    }

    public class InlineEmojiTextBlock
    {
        public System.Windows.Documents.InlineUIContainer Container { get; }
        public string OriginalText { get; }

        public InlineEmojiTextBlock(System.Windows.Documents.InlineUIContainer container, string originalText)
        {
            Container = container;
            OriginalText = originalText;
        }
    }
}
