/*
 * Turns one stored clipboard entry into display state that a list card can bind to directly, and
 * decodes PNG bytes into frozen bitmaps. The constructor does the costly work once. It decodes the
 * thumbnail through ImageHelper, parses the metadata a single time and passes it to the summary
 * and tooltip builders, formats the relative time, cuts the compact labels and takes chip brushes
 * from the palette slot. Pass-through, pin, favorite and theme properties read the model or the
 * theme flag on every get. JustCopied is the only property here that raises PropertyChanged.
 * ImageHelper keeps a small shared decode cache, used only when a decode width is requested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CynoTra.Models;
using CynoTra.Services;

namespace CynoTra.ViewModels
{
    /// <summary>
    /// 列表项视图模型：把 ClipItem 解析出来的展示状态（缩略图位图、角标文案、置顶描边）
    /// 一次性算好并缓存，XAML 只做绑定。
    /// </summary>
    public sealed class ClipItemViewModel : INotifyPropertyChanged
    {
        // ---- 预冻结的语义色（所有实例共用）----
        // 中性胶囊底/字色：亮/暗主题两组常量
        private static readonly SolidColorBrush NeutralPillBgLight = FreezeBrush(Color.FromRgb(242, 242, 247));  // Paper
        /// <summary>
        /// Every brush here is static and frozen through FreezeBrush, so all instances share it and
        /// it can be read from any thread. Light/dark pairs are picked on each read from
        /// AppThemeService.IsDark.
        /// </summary>
        private static readonly SolidColorBrush NeutralPillFgLight = FreezeBrush(Color.FromRgb(99, 99, 102));    // Ink-soft
        private static readonly SolidColorBrush NeutralPillBgDark = FreezeBrush(Color.FromRgb(46, 46, 56));
        private static readonly SolidColorBrush NeutralPillFgDark = FreezeBrush(Color.FromRgb(186, 186, 198));
        // 置顶档位色
        private static readonly SolidColorBrush AppPinBrush = FreezeBrush(Color.FromRgb(255, 159, 10));          // Orange
        private static readonly SolidColorBrush GlobalPinBrushLight = FreezeBrush(Color.FromRgb(29, 29, 31));    // Ink
        private static readonly SolidColorBrush GlobalPinBrushDark = FreezeBrush(Color.FromRgb(235, 235, 242));
        // 收藏色（琥珀色，两套主题共用）
        private static readonly SolidColorBrush FavoriteActiveBrush = FreezeBrush(Color.FromRgb(245, 158, 11));
        private static readonly SolidColorBrush FavoriteIdleBrush = FreezeBrush(Color.FromRgb(142, 142, 147));
        private static readonly SolidColorBrush TransparentBrush = FreezeBrush(Colors.Transparent);

        /// <summary>
        /// The pass-through properties below read this model on every get, but the values built in
        /// the constructor are not recomputed if it changes.
        /// </summary>
        public ClipItem Model { get; }

        public long Id => Model.Id;
        public string AppKey => Model.AppKey;
        public string ProfileKey => Model.ProfileKey;
        public ClipContentType ContentType => Model.ContentType;
        public PinScope PinScope => Model.PinScope;
        public string Title => Model.Title;
        /// <summary>
        /// A title of only spaces counts as absent here, while HasPlainText treats any non-empty
        /// text, even whitespace, as present.
        /// </summary>
        public bool HasTitle => !string.IsNullOrWhiteSpace(Model.Title);
        public string Note => Model.Note;
        public bool HasNote => !string.IsNullOrWhiteSpace(Model.Note);
        public string PreviewText => Model.PreviewText;
        public bool HasPlainText => !string.IsNullOrEmpty(Model.PlainText);
        public bool IsCode => Model.ContentType == ClipContentType.Code;
        public bool IsPinned => Model.PinScope != PinScope.None;

        // ===== 收藏 =====
        public bool IsFavorite => Model.IsFavorite;
        public string FavoriteIcon => Model.IsFavorite ? "★" : "☆";
        public SolidColorBrush FavoriteBrush => Model.IsFavorite ? FavoriteActiveBrush : FavoriteIdleBrush;
        public string FavoriteTooltip => Model.IsFavorite ? AppLocalization.T("Str_FavoriteRemove") : AppLocalization.T("Str_FavoriteAdd");

        /// <summary>缩略图，构造时即从 PNG 字节解码完成；没有缩略图时为 null。</summary>
        public BitmapImage? ThumbnailImage { get; }
        public bool HasThumbnail => ThumbnailImage != null;

        /// <summary>是否显示来源应用角标。</summary>
        public bool ShowAppBadge { get; }
        public string AppBadgeText { get; }

        /// <summary>迷你胶囊标签：按字素截取前若干字符，跳过空白。</summary>
        public string CompactHorizontalLabel { get; }
        public string CompactVerticalLabel { get; }

        // ===== 色带颜色 =====
        // 调色逻辑在 StripColorPalette；这里只暴露背景/描边/Hover 三笔刷，XAML 直接绑定。
        public SolidColorBrush ChipBackgroundBrush { get; }
        public SolidColorBrush ChipBorderBrush { get; }
        public SolidColorBrush ChipHoverBrush { get; }

        /// <summary>类型胶囊上的短词（单色，靠底色区分，不参与颜色识别）。</summary>
        public string TypeBadgeText
        {
            // Any content type not listed, plain text included, falls to the text word.
            get
            {
                return Model.ContentType switch
                {
                    ClipContentType.Code => AppLocalization.T("Str_TypeCode"),
                    ClipContentType.Image => AppLocalization.T("Str_TypeImage"),
                    ClipContentType.Files => AppLocalization.T("Str_TypeFiles"),
                    ClipContentType.RichText => AppLocalization.T("Str_TypeRichText"),
                    ClipContentType.Custom => AppLocalization.T("Str_TypeCustom"),
                    _ => AppLocalization.T("Str_TypeText")
                };
            }
        }

        /// <summary>类型胶囊底色——按亮/暗主题分两组中性灰，单色，靠文字区分。</summary>
        public SolidColorBrush TypeBadgeBrush =>
            AppThemeService.IsDark ? NeutralPillBgDark : NeutralPillBgLight;

        /// <summary>类型胶囊字色——与底色同主题成对。</summary>
        public SolidColorBrush TypeBadgeForeground =>
            AppThemeService.IsDark ? NeutralPillFgDark : NeutralPillFgLight;

        /// <summary>
        /// 左侧竖条色带：应用置顶为橙色，全局置顶为墨色（随主题）；未置顶返回透明。
        /// </summary>
        public SolidColorBrush PinStripeBrush
        {
            get
            {
                // Only the global pin follows the theme. The app-pin orange is the same in both
                // themes, and unpinned items get a transparent brush.
                return Model.PinScope switch
                {
                    PinScope.AppPinned => AppPinBrush,
                    PinScope.GlobalPinned => AppThemeService.IsDark ? GlobalPinBrushDark : GlobalPinBrushLight,
                    _ => TransparentBrush
                };
            }
        }

        /// <summary>
        /// 置顶图标：应用置顶为'●'，全局置顶为'◆'，未置顶为空心'○'。
        /// </summary>
        public string PinIcon
        {
            get
            {
                return Model.PinScope switch
                {
                    PinScope.AppPinned => "●",
                    PinScope.GlobalPinned => "◆",
                    _ => "○"
                };
            }
        }

        public string PinTooltip
        {
            get
            {
                // Each pinned scope maps to its unpin key, and unpinned items get the pin-to-app
                // key.
                return Model.PinScope switch
                {
                    PinScope.AppPinned => AppLocalization.T("Str_PinAppUnpin"),
                    PinScope.GlobalPinned => AppLocalization.T("Str_PinGlobalUnpin"),
                    _ => AppLocalization.T("Str_PinToApp")
                };
            }
        }

        /// <summary>卡片元数据行：尺寸 / 字符数 / 体积。</summary>
        public string MetaSummary { get; }
        public string RelativeTimeText { get; }
        public string TooltipSummary { get; }

        private bool _justCopied;
        /// <summary>复制后的瞬时标记：为 true 时卡片显示"刚复制"描边。</summary>
        public bool JustCopied
        {
            get => _justCopied;
            set
            {
                // The equality guard stops repeated sets of the same value from firing
                // PropertyChanged, so bindings refresh only on a real change.
                if (_justCopied != value)
                {
                    _justCopied = value;
                    OnPropertyChanged();
                }
            }
        }

        public ClipItemViewModel(ClipItem model, string appDisplayName, bool showAppBadge, int colorIndex = 0)
        {
            Model = model;
            ShowAppBadge = showAppBadge;
            // A blank display name falls back to a fixed label for the "__global__" key, and to
            // the raw AppKey for any other key.
            AppBadgeText = string.IsNullOrWhiteSpace(appDisplayName) ? (model.AppKey == "__global__" ? "全局" : model.AppKey) : appDisplayName;

            // No decode width is passed, so the thumbnail decodes at full size and skips
            // ImageHelper's cache. Null, empty or undecodable bytes leave ThumbnailImage null.
            ThumbnailImage = ImageHelper.FromPngBytes(model.ThumbnailPng);

            // Metadata is parsed once here and shared by the summary and tooltip builders.
            var meta = model.ParseMetadata();
            MetaSummary = BuildMetaSummary(model, meta);
            // The relative time is formatted once, so the text stays as it was when this view
            // model was built.
            RelativeTimeText = FormatRelativeTime(model.UpdatedAtUtc);
            TooltipSummary = BuildTooltip(model, meta, AppBadgeText);
            // Both compact labels use the same six-element cut.
            CompactHorizontalLabel = BuildCompactLabel(model, 6);
            CompactVerticalLabel = BuildCompactLabel(model, 6);

            // 色带颜色：按 colorIndex 取调色板槽位。
            var swatch = StripColorPalette.GetSwatch(colorIndex);
            ChipBackgroundBrush = swatch.Background;
            ChipBorderBrush = swatch.Border;
            ChipHoverBrush = swatch.Hover;
        }

        /// <summary>
        /// 迷你模式截取器：优先使用用户起的标题（Model.Title）；
        /// 没有标题时，图片用"图片"，文件用首文件名去扩展名，自定义格式用"对象"，
        /// 其余取文本前 N 个字素。
        /// 整组走 StringInfo 拿字素，不会切到半个表情/国旗/组合字。
        /// </summary>
        public static string BuildCompactLabel(ClipItem item, int maxChars)
        {
            string raw;
            // Sources are tried in order, and a non-blank title wins over the content type, so a
            // titled image shows its title rather than the image word.
            if (!string.IsNullOrWhiteSpace(item.Title))
            {
                raw = item.Title.Trim();
            }
            else if (item.ContentType == ClipContentType.Image)
            {
                raw = "图片";
            }
            else if (item.ContentType == ClipContentType.Files)
            {
                // Only the first path is used. If it is blank or yields an empty name, such as a
                // path ending in a separator, the files word is used instead.
                var firstPath = item.ParseMetadata().FilePaths.FirstOrDefault();
                raw = !string.IsNullOrWhiteSpace(firstPath)
                    ? Path.GetFileNameWithoutExtension(firstPath)
                    : "文件";
                if (string.IsNullOrWhiteSpace(raw)) raw = "文件";
            }
            else if (item.ContentType == ClipContentType.Custom)
            {
                raw = "对象";
            }
            else
            {
                // PreviewText is used only when PlainText is null. An empty PlainText gives an
                // empty string here and so reaches the fallback label below.
                raw = (item.PlainText ?? item.PreviewText ?? string.Empty).Trim();
            }

            // StringInfo 按 TextElement 切，emoji / 国旗 / 组合字符都安全
            var sb = new StringBuilder(maxChars);
            var ie = StringInfo.GetTextElementEnumerator(raw);
            int count = 0;
            // count grows only for non-blank elements, so whitespace does not use up the budget.
            // With maxChars 6, "ab cd\nefgh" yields "abcdef".
            while (ie.MoveNext() && count < maxChars)
            {
                var elem = ie.GetTextElement();
                // 跳过换行/制表等空白，避免胶囊里出现不可见字符
                if (string.IsNullOrWhiteSpace(elem))
                {
                    continue;
                }
                sb.Append(elem);
                count++;
            }
            // If nothing visible remained, the fixed fallback label is returned, so the result is
            // never empty.
            return sb.Length > 0 ? sb.ToString() : "片段";
        }

        private static string BuildMetaSummary(ClipItem item, ClipMetadata meta)
        {
            // Image and Files return early only when their count is positive; otherwise they fall
            // through to the text branch. Custom always returns here. Example: 3 lines and 120
            // chars gives "3 行 · 120 字", while a single line gives just "120 字".
            switch (item.ContentType)
            {
                case ClipContentType.Image:
                    if (meta.ImageWidth > 0)
                    {
                        return $"{meta.ImageWidth}×{meta.ImageHeight} · {ClipContentHelper.FormatBytes(item.TotalBytes)}";
                    }
                    break;
                case ClipContentType.Files:
                    if (meta.FileCount > 0)
                    {
                        return $"{meta.FileCount} 个文件";
                    }
                    break;
                case ClipContentType.Custom:
                    return $"{meta.FormatNames.Count} 种格式 · {ClipContentHelper.FormatBytes(item.TotalBytes)}";
            }
            if (meta.CharCount > 0)
            {
                return meta.LineCount > 1
                    ? $"{meta.LineCount} 行 · {meta.CharCount} 字"
                    : $"{meta.CharCount} 字";
            }
            // With no positive count in any branch, only the byte size is shown.
            return ClipContentHelper.FormatBytes(item.TotalBytes);
        }

        private static string BuildTooltip(ClipItem item, ClipMetadata meta, string appName)
        {
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(item.Title))
            {
                lines.Add("标题：" + item.Title);
            }
            lines.Add($"来源：{appName}  ·  体积：{ClipContentHelper.FormatBytes(item.TotalBytes)}  ·  已用：{item.UseCount} 次");
            if (meta.FormatNames.Count > 0)
            {
                // At most eight format names are listed. With ten, the first eight are joined and
                // " …" is appended.
                lines.Add("保留格式：" + string.Join(", ", meta.FormatNames.Take(8)) + (meta.FormatNames.Count > 8 ? " …" : ""));
            }
            if (!string.IsNullOrWhiteSpace(item.Note))
            {
                lines.Add("备注：" + item.Note);
            }
            if (!string.IsNullOrWhiteSpace(item.PlainText))
            {
                // Text longer than 600 UTF-16 units is cut at 600 and followed by an ellipsis
                // line. The empty line added first separates the body from the header lines.
                var body = item.PlainText.Length > 600 ? item.PlainText.Substring(0, 600) + "\n…" : item.PlainText;
                lines.Add(string.Empty);
                lines.Add(body);
            }
            return string.Join(Environment.NewLine, lines);
        }

        private static string FormatRelativeTime(long unixMs)
        {
            // UpdatedAtUtc holds Unix milliseconds, converted to local time so the today and
            // yesterday checks use the local calendar.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
            var delta = DateTimeOffset.Now - dt;
            // A future timestamp gives a negative delta and lands here as "just now". The checks
            // run in order, so anything under an hour shows in minutes even across midnight: 50
            // minutes before 00:20 gives the minutes text, not yesterday's.
            if (delta.TotalSeconds < 45) return AppLocalization.T("Str_TimeJustNow");
            // The cast truncates, so 59.9 minutes shows as 59 and 50 seconds shows as 0.
            if (delta.TotalMinutes < 60) return AppLocalization.F("Str_TimeMinAgo", ((int)delta.TotalMinutes));
            if (dt.Date == DateTime.Today) return dt.ToString("HH:mm");
            if (dt.Date == DateTime.Today.AddDays(-1)) return AppLocalization.F("Str_TimeYesterday", dt.ToString("HH:mm"));
            // Entries older than yesterday show month-day and time, without the year.
            return dt.ToString("MM-dd HH:mm");
        }

        /// <summary>
        /// Freezing makes the brush immutable, which lets the static instances be shared across
        /// views and threads.
        /// </summary>
        private static SolidColorBrush FreezeBrush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills the name, so the JustCopied setter raises the event with
        /// "JustCopied".
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// 把缩略图 PNG 字节解码为冻结的 BitmapImage，可跨线程使用。
    /// </summary>
    public static class ImageHelper
    {
        // 小图按 (解码宽度, 长度, 采样字节) 的哈希去重解码；缓存以 WeakReference 持有位图，
        // 超过 128 项时整体清空。
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, WeakReference<BitmapImage>> IconDecodeCache = new();

        /// <summary>
        /// Returns null for null or empty input or on any decode failure; otherwise it returns a
        /// frozen bitmap.
        /// </summary>
        public static BitmapImage? FromPngBytes(byte[]? pngBytes, int decodePixelWidth = 0)
        {
            if (pngBytes == null || pngBytes.Length == 0) return null;
            // 仅对小体积图（小图标）启用 (hash,size) 去重
            int key = 0;
            // Caching applies only when a width is requested and the data is at most 32768 bytes.
            // The key mixes the width, the length and the first, middle and last bytes, each step
            // multiplying by 397 and then XOR-ing.
            if (decodePixelWidth > 0 && pngBytes.Length <= 32768)
            {
                key = decodePixelWidth;
                key = key * 397 ^ pngBytes.Length;
                key = key * 397 ^ pngBytes[0];
                key = key * 397 ^ pngBytes[pngBytes.Length / 2];
                key = key * 397 ^ pngBytes[pngBytes.Length - 1];
                // A hit needs the weak target to be still alive. A collected bitmap is decoded
                // again and its entry is overwritten below.
                if (IconDecodeCache.TryGetValue(key, out var wr) && wr.TryGetTarget(out var cached))
                    return cached;
            }
            try
            {
                using var ms = new MemoryStream(pngBytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit. This is required because the using
                // statement disposes the MemoryStream when the method returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                if (decodePixelWidth > 0)
                {
                    bitmap.DecodePixelWidth = decodePixelWidth;
                }
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                // Freezing lets the bitmap be used on threads other than the one that decoded it.
                bitmap.Freeze();
                // Key 0 marks a skipped cache, so a hash that happens to equal 0 is not stored
                // either.
                if (key != 0)
                {
                    // The cache is emptied in one step when it holds more than 128 entries, just
                    // before the add, so it peaks at 129.
                    if (IconDecodeCache.Count > 128) IconDecodeCache.Clear();
                    IconDecodeCache[key] = new WeakReference<BitmapImage>(bitmap);
                }
                return bitmap;
            }
            catch
            {
                // Any decoding exception is swallowed and reported as no image.
                return null;
            }
        }
    }
}
