/*
 * Builds one of four frozen brush dictionaries for the current theme and keeps it as a single
 * entry in Application.Resources.MergedDictionaries, so DynamicResource lookups pick up theme
 * changes. Initialize subscribes to AppThemeService.ThemeChanged and applies the starting theme.
 * Each later change is marshalled to the UI thread and swaps the dictionary in place. Each swap
 * also re-applies the immersive dark title bar to every window that already has a native handle.
 * Windows created later are covered by ApplyTitleBar, which defers until the handle exists.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using CynoTra.Native;
using CynoTra.Services;

namespace CynoTra.Infrastructure;

/// <summary>
/// 将 <see cref="AppThemeService"/> 的主题同步进 WPF 资源字典（明亮、深色及两套玻璃风格的 DynamicResource 资源）。
/// </summary>
public static class ThemeBridge
{
    /// <summary>
    /// The dictionary this class last put into the merged list. It is null until the first apply.
    /// It lets a theme switch replace that entry instead of stacking another dictionary on top.
    /// </summary>
    private static ResourceDictionary? _activeDict;

    /// <summary>
    /// Removing the handler before adding it keeps exactly one subscription if Initialize runs more
    /// than once. The explicit apply after SetTheme installs resources even if SetTheme raises no
    /// event. If SetTheme does raise one, the second apply takes the replace-in-place path, because
    /// _activeDict is then in the merged list.
    /// </summary>
    public static void Initialize(string theme)
    {
        AppThemeService.ThemeChanged -= OnThemeChanged;
        AppThemeService.ThemeChanged += OnThemeChanged;
        AppThemeService.SetTheme(theme);
        ApplyToApplicationResources(AppThemeService.CurrentTheme);
    }

    /// <summary>
    /// A null window is ignored. If the native handle already exists, the title bar is set now.
    /// Otherwise the work waits for SourceInitialized, the first point where the window has a
    /// handle. That handler reads AppThemeService.IsDark when it fires, not when it was registered.
    /// </summary>
    public static void ApplyTitleBar(Window window)
    {
        if (window is null)
        {
            return;
        }

        if (new WindowInteropHelper(window).Handle != System.IntPtr.Zero)
        {
            ApplyTitleBarNow(window);
        }
        else
        {
            window.SourceInitialized += (_, _) => ApplyTitleBarNow(window);
        }
    }

    /// <summary>
    /// The event may be raised off the UI thread, while resource dictionaries and windows must be
    /// touched on the dispatcher thread. Invoke runs the update synchronously there, so the caller
    /// returns only after resources are swapped. With no current Application there is nothing to
    /// update.
    /// </summary>
    private static void OnThemeChanged(object? sender, string theme)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        if (app.Dispatcher.CheckAccess())
        {
            ApplyToApplicationResources(theme);
        }
        else
        {
            app.Dispatcher.Invoke(() => ApplyToApplicationResources(theme));
        }
    }

    /// <summary>
    /// 在 Application.Resources 中动态替换/注入符合当前主题的资源字典。
    /// </summary>
    private static void ApplyToApplicationResources(string theme)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        // The string is normalized before matching, and any value other than the three named cases
        // falls to the light dictionary. The title-bar flag comes from AppThemeService.IsDark, not
        // from the theme argument. The two agree only as far as the service's state matches the
        // theme passed in.
        var normalizedTheme = AppThemeService.NormalizeTheme(theme);
        var dark = AppThemeService.IsDark;
        // Example: "glass-dark" builds the glass dark set, while an unrecognized value such as
        // "blue" builds the light set. Each call creates fresh brushes, so nothing is shared
        // between the old and new dictionaries.
        ResourceDictionary dict = normalizedTheme switch
        {
            "dark" => BuildDarkDictionary(),
            "glass-light" => BuildGlassLightDictionary(),
            "glass-dark" => BuildGlassDarkDictionary(),
            _ => BuildLightDictionary()
        };

        var merged = app.Resources.MergedDictionaries;

        // Assigning into the existing slot keeps the dictionary's position among the other merged
        // dictionaries. The lookup precedence against them therefore stays the same across
        // switches. The replacement also makes DynamicResource references re-resolve to the new
        // brushes.
        if (_activeDict is not null)
        {
            var index = merged.IndexOf(_activeDict);
            if (index >= 0)
            {
                merged[index] = dict;
                _activeDict = dict;
                SyncAllWindowTitleBars(app, dark);
                return;
            }
        }

        // This runs on the first apply, or if the previous dictionary was removed from the merged
        // list elsewhere. Appending puts the new dictionary last, which gives it precedence over
        // earlier merged dictionaries that define the same keys.
        merged.Add(dict);
        _activeDict = dict;
        SyncAllWindowTitleBars(app, dark);
    }

    /// <summary>
    /// 强制同步应用中所有已打开的窗口的深色标题栏属性。
    /// </summary>
    private static void SyncAllWindowTitleBars(Application app, bool dark)
    {
        // Windows whose handle does not exist yet are skipped here. They only get the dark title
        // bar if ApplyTitleBar was called for them, through its SourceInitialized hook.
        foreach (Window win in app.Windows)
        {
            var handle = new WindowInteropHelper(win).Handle;
            if (handle != System.IntPtr.Zero)
            {
                Win32WindowStyles.ApplyImmersiveDarkTitleBar(handle, dark);
            }
        }
    }

    private static void ApplyTitleBarNow(Window window)
    {
        // The handle is checked again here because the method is also reached from the
        // SourceInitialized callback.
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == System.IntPtr.Zero)
        {
            return;
        }

        Win32WindowStyles.ApplyImmersiveDarkTitleBar(handle, AppThemeService.IsDark);
    }

    // ===== 资源字典构建：明亮模式 =====

    private static ResourceDictionary BuildLightDictionary()
    {
        // All four builders set the same 36 keys. A theme switch therefore never leaves a
        // DynamicResource without a value. A key added to one builder needs adding to the other
        // three.
        var dict = new ResourceDictionary();

        // 背景层级（灰阶）
        dict["BgPrimaryBrush"] = Brush(245, 245, 247);
        dict["BgSecondaryBrush"] = Brush(236, 236, 239);
        dict["BgSegmentedTrackBrush"] = Brush(232, 232, 237);
        dict["BgGripPillBrush"] = Brush(232, 232, 237);
        dict["BgCardBrush"] = Brush(255, 255, 255);
        dict["BgCardHoverBrush"] = Brush(252, 252, 254);
        dict["BgElevatedBrush"] = Brush(255, 255, 255);
        dict["BgInputBrush"] = Brush(255, 255, 255);
        // The four-argument Brush takes alpha first. Brush(252, 255, 255, 255) is white at alpha
        // 252 of 255, nearly opaque, while the three-argument calls are fully opaque.
        dict["BgMenuBrush"] = Brush(252, 255, 255, 255);
        // A black overlay at alpha 24, used as a faint darkening tint over whatever lies beneath.
        dict["BgHoverTintBrush"] = Brush(24, 0, 0, 0);
        dict["BgSubtleHoverBrush"] = Brush(239, 239, 244);
        dict["BgStageBrush"] = Brush(247, 248, 252);

        // 边框层级（灰阶）
        dict["BorderSubtleBrush"] = Brush(229, 229, 234);
        dict["BorderDividerBrush"] = Brush(223, 223, 229);
        dict["BorderStrongBrush"] = Brush(207, 207, 214);

        // 语义色
        dict["AccentBrush"] = Brush(29, 29, 31);
        dict["SuccessBrush"] = Brush(48, 185, 84);
        dict["SuccessBgBrush"] = Brush(239, 251, 242);
        dict["SuccessChipBgBrush"] = Brush(220, 252, 231);
        dict["SuccessChipInkBrush"] = Brush(21, 128, 61);
        dict["WarningBrush"] = Brush(255, 159, 10);
        dict["BrandOrangeBrush"] = Brush(255, 107, 0);
        dict["BrandOrangeSoftBrush"] = Brush(255, 243, 235);
        dict["DangerBrush"] = Brush(255, 59, 48);

        // 文本色（灰阶）
        dict["TextPrimaryBrush"] = Brush(29, 29, 31);
        dict["TextSecondaryBrush"] = Brush(110, 110, 115);
        dict["TextMutedBrush"] = Brush(142, 142, 147);
        dict["GripThumbBrush"] = Brush(199, 199, 204);
        dict["CaretBrush"] = Brush(29, 29, 31);
        dict["SelectionBgBrush"] = Brush(209, 209, 214);
        dict["DropOverlayBgBrush"] = Brush(240, 255, 243, 235);

        // 主合成面资源
        dict["ShellSurfaceBrush"] = Linear(
            (Color.FromRgb(253, 253, 254), 0.0),
            (Color.FromRgb(246, 246, 248), 0.5),
            (Color.FromRgb(239, 239, 243), 1.0));
        // Alpha 0 makes the sheen fully transparent in the plain light theme. Only the glass
        // builders give it visible stops.
        dict["ShellGlassSheenBrush"] = Brush(0, 255, 255, 255);
        // The highlight fades from alpha 242 at the top to 24 at the bottom, because Linear runs
        // vertically.
        dict["ShellInnerHighlightBrush"] = Linear(
            (Color.FromArgb(242, 255, 255, 255), 0.0),
            (Color.FromArgb(85, 255, 255, 255), 0.35),
            (Color.FromArgb(24, 255, 255, 255), 1.0));

        // 主按钮渐变资源
        dict["PrimaryButtonGradientBrush"] = Linear(
            (Color.FromRgb(44, 44, 48), 0.0),
            (Color.FromRgb(26, 26, 29), 1.0));

        dict["BrandOrangeGradientBrush"] = Linear(
            (Color.FromRgb(255, 123, 31), 0.0),
            (Color.FromRgb(244, 93, 0), 1.0));

        return dict;
    }

    // ===== 资源字典构建：深色模式 =====

    private static ResourceDictionary BuildDarkDictionary()
    {
        var dict = new ResourceDictionary();

        // 背景层级（灰阶）
        dict["BgPrimaryBrush"] = Brush(22, 22, 26);
        dict["BgSecondaryBrush"] = Brush(32, 32, 38);
        dict["BgSegmentedTrackBrush"] = Brush(36, 36, 43);
        dict["BgGripPillBrush"] = Brush(42, 42, 50);
        dict["BgCardBrush"] = Brush(33, 33, 39);
        dict["BgCardHoverBrush"] = Brush(41, 41, 49);
        dict["BgElevatedBrush"] = Brush(40, 40, 48);
        dict["BgInputBrush"] = Brush(26, 26, 32);
        dict["BgMenuBrush"] = Brush(250, 34, 34, 40);
        // In dark mode the hover tint is white at alpha 36, lightening rather than darkening the
        // surface.
        dict["BgHoverTintBrush"] = Brush(36, 255, 255, 255);
        dict["BgSubtleHoverBrush"] = Brush(48, 48, 57);
        dict["BgStageBrush"] = Brush(26, 26, 32);

        // 边框层级（灰阶）
        dict["BorderSubtleBrush"] = Brush(50, 50, 59);
        dict["BorderDividerBrush"] = Brush(45, 45, 54);
        dict["BorderStrongBrush"] = Brush(69, 69, 82);

        // 语义色
        dict["AccentBrush"] = Brush(242, 242, 247);
        dict["SuccessBrush"] = Brush(52, 211, 153);
        dict["SuccessBgBrush"] = Brush(36, 52, 211, 153);
        dict["SuccessChipBgBrush"] = Brush(42, 52, 211, 153);
        dict["SuccessChipInkBrush"] = Brush(110, 231, 183);
        dict["WarningBrush"] = Brush(251, 191, 36);
        dict["BrandOrangeBrush"] = Brush(255, 122, 26);
        // Unlike the opaque pale tint in light mode, the dark soft orange is orange at alpha 51,
        // so it tints whatever background lies behind it.
        dict["BrandOrangeSoftBrush"] = Brush(51, 255, 107, 0);
        dict["DangerBrush"] = Brush(255, 92, 92);

        // 文本色（灰阶）
        dict["TextPrimaryBrush"] = Brush(242, 242, 247);
        dict["TextSecondaryBrush"] = Brush(164, 164, 176);
        dict["TextMutedBrush"] = Brush(124, 124, 136);
        dict["GripThumbBrush"] = Brush(82, 82, 96);
        dict["CaretBrush"] = Brush(242, 242, 247);
        dict["SelectionBgBrush"] = Brush(72, 72, 88);
        // Alpha 235 keeps the drop overlay almost opaque while letting a little of the content
        // show through.
        dict["DropOverlayBgBrush"] = Brush(235, 43, 29, 20);

        // 主合成面资源
        dict["ShellSurfaceBrush"] = Linear(
            (Color.FromRgb(34, 34, 40), 0.0),
            (Color.FromRgb(28, 28, 33), 0.5),
            (Color.FromRgb(22, 22, 27), 1.0));
        dict["ShellGlassSheenBrush"] = Brush(0, 255, 255, 255);
        dict["ShellInnerHighlightBrush"] = Linear(
            (Color.FromArgb(40, 255, 255, 255), 0.0),
            (Color.FromArgb(16, 255, 255, 255), 0.35),
            (Color.FromArgb(4, 255, 255, 255), 1.0));

        // 主按钮渐变资源
        dict["PrimaryButtonGradientBrush"] = Linear(
            (Color.FromRgb(62, 62, 72), 0.0),
            (Color.FromRgb(46, 46, 55), 1.0));

        dict["BrandOrangeGradientBrush"] = Linear(
            (Color.FromRgb(255, 133, 43), 0.0),
            (Color.FromRgb(240, 94, 0), 1.0));

        return dict;
    }

    private static ResourceDictionary BuildGlassLightDictionary()
    {
        var dict = new ResourceDictionary();

        // In the glass themes the primary background stays opaque, while most other surfaces carry
        // alpha below 255. Cards, inputs and borders therefore blend with the layer behind them.
        dict["BgPrimaryBrush"] = Brush(238, 242, 248);
        dict["BgSecondaryBrush"] = Brush(200, 220, 227, 238);
        dict["BgSegmentedTrackBrush"] = Brush(166, 210, 218, 232);
        dict["BgGripPillBrush"] = Brush(180, 218, 225, 238);
        dict["BgCardBrush"] = Brush(216, 255, 255, 255);
        dict["BgCardHoverBrush"] = Brush(235, 255, 255, 255);
        dict["BgElevatedBrush"] = Brush(234, 251, 252, 255);
        dict["BgInputBrush"] = Brush(212, 255, 255, 255);
        dict["BgMenuBrush"] = Brush(236, 246, 249, 253);
        dict["BgHoverTintBrush"] = Brush(28, 38, 56, 88);
        dict["BgSubtleHoverBrush"] = Brush(184, 228, 236, 248);
        dict["BgStageBrush"] = Brush(208, 244, 247, 252);

        dict["BorderSubtleBrush"] = Brush(180, 198, 211, 228);
        dict["BorderDividerBrush"] = Brush(166, 191, 205, 224);
        dict["BorderStrongBrush"] = Brush(220, 184, 200, 223);

        dict["AccentBrush"] = Brush(20, 24, 34);
        dict["SuccessBrush"] = Brush(42, 180, 86);
        dict["SuccessBgBrush"] = Brush(220, 235, 251, 240);
        dict["SuccessChipBgBrush"] = Brush(220, 214, 250, 226);
        dict["SuccessChipInkBrush"] = Brush(19, 122, 56);
        dict["WarningBrush"] = Brush(245, 158, 11);
        dict["BrandOrangeBrush"] = Brush(255, 107, 0);
        dict["BrandOrangeSoftBrush"] = Brush(216, 255, 240, 229);
        dict["DangerBrush"] = Brush(238, 57, 50);

        dict["TextPrimaryBrush"] = Brush(20, 23, 32);
        dict["TextSecondaryBrush"] = Brush(78, 86, 104);
        dict["TextMutedBrush"] = Brush(116, 126, 146);
        dict["GripThumbBrush"] = Brush(168, 181, 201);
        dict["CaretBrush"] = Brush(20, 23, 32);
        dict["SelectionBgBrush"] = Brush(194, 210, 232);
        dict["DropOverlayBgBrush"] = Brush(232, 255, 242, 232);

        // The glass shell surfaces use Diagonal, so stops run from top-left to bottom-right
        // instead of top to bottom.
        dict["ShellSurfaceBrush"] = Diagonal(
            (Color.FromArgb(232, 251, 253, 255), 0.0),
            (Color.FromArgb(223, 238, 244, 251), 0.48),
            (Color.FromArgb(229, 230, 238, 248), 1.0));
        // The zero-alpha stop at offset 0.62 leaves a clear band in the middle, with light at both
        // corners.
        dict["ShellGlassSheenBrush"] = Diagonal(
            (Color.FromArgb(102, 255, 255, 255), 0.0),
            (Color.FromArgb(26, 255, 255, 255), 0.34),
            (Color.FromArgb(0, 255, 255, 255), 0.62),
            (Color.FromArgb(54, 212, 230, 255), 1.0));
        dict["ShellInnerHighlightBrush"] = Diagonal(
            (Color.FromArgb(250, 255, 255, 255), 0.0),
            (Color.FromArgb(112, 255, 255, 255), 0.35),
            (Color.FromArgb(40, 200, 222, 255), 0.72),
            (Color.FromArgb(136, 255, 255, 255), 1.0));

        dict["PrimaryButtonGradientBrush"] = Linear(
            (Color.FromArgb(236, 36, 42, 54), 0.0),
            (Color.FromArgb(245, 22, 26, 36), 1.0));
        dict["BrandOrangeGradientBrush"] = Linear(
            (Color.FromRgb(255, 126, 34), 0.0),
            (Color.FromRgb(242, 91, 0), 1.0));

        return dict;
    }

    private static ResourceDictionary BuildGlassDarkDictionary()
    {
        var dict = new ResourceDictionary();

        // The glass dark background is opaque, while layered surfaces use alpha from about 180 to
        // 234. Borders are pale colours at low alpha, from 54 to 102.
        dict["BgPrimaryBrush"] = Brush(19, 22, 31);
        dict["BgSecondaryBrush"] = Brush(186, 34, 40, 54);
        dict["BgSegmentedTrackBrush"] = Brush(180, 26, 31, 43);
        dict["BgGripPillBrush"] = Brush(180, 40, 47, 64);
        dict["BgCardBrush"] = Brush(188, 36, 42, 56);
        dict["BgCardHoverBrush"] = Brush(214, 47, 54, 72);
        dict["BgElevatedBrush"] = Brush(220, 40, 47, 62);
        dict["BgInputBrush"] = Brush(194, 25, 30, 41);
        dict["BgMenuBrush"] = Brush(234, 29, 34, 46);
        dict["BgHoverTintBrush"] = Brush(40, 230, 238, 255);
        dict["BgSubtleHoverBrush"] = Brush(186, 52, 60, 80);
        dict["BgStageBrush"] = Brush(192, 28, 33, 46);

        dict["BorderSubtleBrush"] = Brush(70, 216, 228, 255);
        dict["BorderDividerBrush"] = Brush(54, 208, 220, 255);
        dict["BorderStrongBrush"] = Brush(102, 220, 232, 255);

        dict["AccentBrush"] = Brush(244, 247, 255);
        dict["SuccessBrush"] = Brush(52, 211, 153);
        dict["SuccessBgBrush"] = Brush(52, 52, 211, 153);
        dict["SuccessChipBgBrush"] = Brush(62, 52, 211, 153);
        dict["SuccessChipInkBrush"] = Brush(124, 240, 194);
        dict["WarningBrush"] = Brush(251, 191, 36);
        dict["BrandOrangeBrush"] = Brush(255, 122, 26);
        dict["BrandOrangeSoftBrush"] = Brush(66, 255, 112, 10);
        dict["DangerBrush"] = Brush(255, 98, 98);

        dict["TextPrimaryBrush"] = Brush(245, 247, 252);
        dict["TextSecondaryBrush"] = Brush(180, 188, 207);
        dict["TextMutedBrush"] = Brush(134, 144, 168);
        dict["GripThumbBrush"] = Brush(96, 106, 130);
        dict["CaretBrush"] = Brush(245, 247, 252);
        dict["SelectionBgBrush"] = Brush(76, 88, 116);
        dict["DropOverlayBgBrush"] = Brush(232, 43, 29, 20);

        dict["ShellSurfaceBrush"] = Diagonal(
            (Color.FromArgb(226, 33, 38, 52), 0.0),
            (Color.FromArgb(220, 25, 29, 40), 0.5),
            (Color.FromArgb(230, 19, 22, 32), 1.0));
        dict["ShellGlassSheenBrush"] = Diagonal(
            (Color.FromArgb(40, 255, 255, 255), 0.0),
            (Color.FromArgb(12, 168, 198, 255), 0.34),
            (Color.FromArgb(0, 255, 255, 255), 0.64),
            (Color.FromArgb(24, 184, 210, 255), 1.0));
        dict["ShellInnerHighlightBrush"] = Diagonal(
            (Color.FromArgb(94, 255, 255, 255), 0.0),
            (Color.FromArgb(36, 176, 202, 255), 0.38),
            (Color.FromArgb(12, 255, 255, 255), 0.72),
            (Color.FromArgb(58, 216, 230, 255), 1.0));

        dict["PrimaryButtonGradientBrush"] = Linear(
            (Color.FromArgb(230, 60, 69, 90), 0.0),
            (Color.FromArgb(240, 43, 50, 68), 1.0));
        dict["BrandOrangeGradientBrush"] = Linear(
            (Color.FromRgb(255, 134, 45), 0.0),
            (Color.FromRgb(240, 94, 0), 1.0));

        return dict;
    }

    /// <summary>
    /// This forwards alpha 255, so Brush(245, 245, 247) equals Brush(255, 245, 245, 247). Freezing
    /// makes the brush immutable and usable from any thread. It also lets WPF skip change tracking
    /// on it.
    /// </summary>
    private static SolidColorBrush Brush(byte r, byte g, byte b) => Brush(255, r, g, b);
    private static SolidColorBrush Brush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Stops are added in the order given, and WPF interpolates by offset. StartPoint (0,0) and
    /// EndPoint (0,1) are in the default bounding-box-relative units, so offset 0 is the top edge
    /// and offset 1 the bottom edge.
    /// </summary>
    private static LinearGradientBrush Linear(params (Color color, double offset)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };

        foreach (var (color, offset) in stops)
        {
            brush.GradientStops.Add(new GradientStop(color, offset));
        }

        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// This differs from Linear only in its EndPoint of (1,1), which runs the gradient from the
    /// top-left corner to the bottom-right corner of the painted area.
    /// </summary>
    private static LinearGradientBrush Diagonal(params (Color color, double offset)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };

        foreach (var (color, offset) in stops)
        {
            brush.GradientStops.Add(new GradientStop(color, offset));
        }

        brush.Freeze();
        return brush;
    }
}
