/*
 * Shows a frozen desktop capture over the whole virtual screen and lets the user pick a rectangle
 * by dragging or by clicking a window under the cursor, then annotate it, add a frame or run OCR
 * on it before closing with a chosen action. Mouse handlers drive a small state machine
 * (_dragMode, _hasSelection, _selection). Their results flow through UpdateSelectionVisuals into
 * the dim strips, border, handles and size badge. DIP positions are turned into capture pixels
 * with the ratio of the virtual screen's pixel size to the window's actual size. Each settled
 * change to the selection, annotations or frame fires a background commit callback, and generation
 * counters discard late results from it and from OCR. Public properties expose the chosen action,
 * region, annotations, frame and scales.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows;
using CynoTra.Models;
using CynoTra.Native;
using CynoTra.Services;
using CynoTra.ViewModels;
using CynoTra.Views.Controllers;
using WMBrush = System.Windows.Media.Brush;
using WMBrushes = System.Windows.Media.Brushes;
using WMColor = System.Windows.Media.Color;
using WMImaging = System.Windows.Media.Imaging;

namespace CynoTra.Views
{
    /// <summary>
    /// 暗色截图选区覆盖窗（顶层、全屏遮罩、交互式框选）。
    /// 保持冻结桌面帧的缓存 Bitmap，可处理动态十字瞄准线、坐标放大镜及高 DPI 精确映射。
    /// </summary>
    public partial class ScreenshotOverlayWindow : System.Windows.Window
    {
        /// <summary>
        /// Half the side of a resize handle in DIP. PlaceHandle subtracts it so each handle is
        /// centred on its anchor; a corner at (100, 50) puts the handle's top-left at (95.5, 45.5).
        /// </summary>
        private const double HandleHalfSize = 4.5;
        private const int MagnifierGridSize = 21; // 21x21 像素放大镜网格
        /// <summary>
        /// The magnifier loops run from -MagnifierHalf to +MagnifierHalf, giving 21 samples per
        /// axis. This value must stay equal to (MagnifierGridSize - 1) / 2, or the loops will not
        /// fill the 21x21 buffer exactly.
        /// </summary>
        private const int MagnifierHalf = 10;

        /// <summary>
        /// Holds the captured pixels, their dimensions and stride, and the frozen image source.
        /// Colour sampling, the magnifier and the background image all read from it.
        /// </summary>
        private readonly Win32ScreenCapture.CapturedDesktop _desktop;
        /// <summary>
        /// Virtual-screen bounds in physical pixels. Their size divided by the window's actual DIP
        /// size gives CaptureScaleX/Y, and their origin positions the window.
        /// </summary>
        private readonly System.Drawing.Rectangle _virtualBoundsPx;
        /// <summary>
        /// Candidate rectangles for auto-snap in physical pixels. It becomes an empty array when
        /// the caller passes null, so FindBestTargetAt always receives a list.
        /// </summary>
        private readonly IReadOnlyList<Win32WindowElementDetector.SnapTarget> _snapTargets;
        /// <summary>
        /// Small Bgr32 bitmap at 96 DPI that is the magnifier image's source. UpdateMagnifierPixels
        /// rewrites it in place on each guide update.
        /// </summary>
        private readonly System.Windows.Media.Imaging.WriteableBitmap _magnifierBitmap;
        /// <summary>
        /// Scratch buffer of 21 * 21 * 4 = 1764 bytes. It is reused for every magnifier refresh
        /// instead of allocating one per mouse move.
        /// </summary>
        private readonly byte[] _magnifierBuffer = new byte[MagnifierGridSize * MagnifierGridSize * 4];
        /// <summary>
        /// A single brush assigned once to the swatch dot. UpdateAimingGuides changes its Color in
        /// place, so the dot follows the sampled pixel without reassigning Background.
        /// </summary>
        private readonly System.Windows.Media.SolidColorBrush _swatchBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
        /// <summary>
        /// Background commit callback taking physical region, annotations, X scale, Y scale and
        /// frame options. Its bool result becomes CopiedToClipboard when the commit is still
        /// current.
        /// </summary>
        private readonly Func<System.Drawing.Rectangle, IReadOnlyList<ScreenshotAnnotation>, double, double, ScreenshotFrameOptions, System.Threading.Tasks.Task<bool>>? _onSelectionCommittedAsync;
        /// <summary>
        /// OCR callback taking the physical region and the two capture scales. Its result is shown
        /// by the OCR controller only if no newer request or exit happened meanwhile.
        /// </summary>
        private readonly Func<System.Drawing.Rectangle, double, double, System.Threading.Tasks.Task<OcrRecognitionResult>>? _onOcrRequestedAsync;
        private readonly Action<string>? _onOcrCopyText;
        private readonly Action<string>? _onOcrSaveTextToLibrary;
        /// <summary>
        /// Invoked once from OnContentRendered, after the first frame of the overlay has been
        /// rendered.
        /// </summary>
        private readonly Action? _onOverlayVisible;
        /// <summary>
        /// The eight resize handle borders. They are only used here to toggle visibility together,
        /// while PositionHandles places each one by name.
        /// </summary>
        private readonly System.Windows.Controls.Border[] _handles;
        /// <summary>
        /// Annotation tool toggles. Each Tag string is parsed as an AnnotationTool in
        /// SetActiveTool, so only the button matching the active tool stays checked.
        /// </summary>
        private readonly System.Windows.Controls.Primitives.ToggleButton[] _toolButtons;
        /// <summary>
        /// Shared colourful crosshair if the helper returns one, otherwise the stock Cross cursor.
        /// It is used whenever there is no selection and for non-resize hit areas.
        /// </summary>
        private readonly System.Windows.Input.Cursor _crosshairCursor;
        private readonly ScreenshotAnnotationCanvasController _annotationController;
        private readonly ScreenshotOcrOverlayController _ocrController;

        /// <summary>
        /// None while idle. It is set from the hit test on left-button down and reset to None on
        /// release, and many handlers read it to tell a drag in progress from a settled selection.
        /// </summary>
        private SelectionDragMode _dragMode = SelectionDragMode.None;
        /// <summary>
        /// Snapshot of _selection at the press. ApplyDrag recomputes each move from this origin
        /// plus the total pointer offset from _startDip, so rounding does not accumulate over many
        /// moves.
        /// </summary>
        private SelectionBounds _dragOrigin;
        private System.Windows.Point _startDip;
        /// <summary>
        /// Current selection in DIP relative to OverlayCanvas. ConvertDipToPhysicalCrop turns it
        /// into capture pixels when needed.
        /// </summary>
        private SelectionBounds _selection;
        /// <summary>
        /// The window rectangle currently previewed by auto-snap while no selection exists. It is
        /// null when the cursor is over no target.
        /// </summary>
        private SelectionBounds? _hoveredSnapBounds = null;
        /// <summary>
        /// Copy of the hover preview taken when a new-selection press starts. If the release leaves
        /// no valid dragged rectangle, as with a plain click, this rectangle becomes the selection.
        /// </summary>
        private SelectionBounds? _pendingSnapBounds = null;
        /// <summary>
        /// Becomes true only on a release that leaves a valid selection, and false again when a
        /// new-selection press begins or the release leaves nothing valid.
        /// </summary>
        private bool _hasSelection;

        /// <summary>后台标注/合成去抖代次号。</summary>
        private int _commitGeneration;

        /// <summary>最近一次 OCR 请求代次号，用于丢弃过期的识别结果。</summary>
        private int _ocrGeneration;

        /// <summary>最近一次应用到 RootGrid 的光标，避免重复设置。</summary>
        private System.Windows.Input.Cursor? _lastAppliedCursor;

        /// <summary>
        /// Hex colour of the last sampled pixel, in #RRGGBB form. The plain C key copies it while
        /// no selection exists.
        /// </summary>
        private string _lastSampledHex = "#000000";
        /// <summary>
        /// Style and colour remembered across toggles. SetFrameEnabled builds _activeFrame from
        /// them whenever the frame is switched on.
        /// </summary>
        private ScreenshotFrameStyle _preferredFrameStyle = ScreenshotFrameStyle.Minimal;
        private uint _frameBorderArgb = 0xFFD1D1D6;
        /// <summary>
        /// Frame options sent with each commit. ScreenshotFrameOptions.None means no frame, and the
        /// frame preview is hidden when its Style is None.
        /// </summary>
        private ScreenshotFrameOptions _activeFrame = ScreenshotFrameOptions.None;
        /// <summary>
        /// Kept so OnClosed can remove the same WndProcHook that OnSourceInitialized added.
        /// </summary>
        private System.Windows.Interop.HwndSource? _hwndSource;

        /// <summary>
        /// Set only by Complete just before closing.
        /// </summary>
        public ScreenshotAction ChosenAction { get; private set; }
        /// <summary>
        /// Physical crop of the selection, recomputed on each valid left-button release.
        /// </summary>
        public System.Drawing.Rectangle SelectedRegionPx { get; private set; }
        /// <summary>
        /// Reset to false whenever the selection or its contents change, and set from the
        /// background commit result only when that commit is still the latest.
        /// </summary>
        public bool CopiedToClipboard { get; private set; }
        /// <summary>
        /// Physical pixels per DIP horizontally. A 3840 px virtual width shown in a 1920 DIP window
        /// gives 2.0. It falls back to 1.0 before layout, when ActualWidth is still 0.
        /// </summary>
        public double CaptureScaleX =>
            ActualWidth > 0 ? _virtualBoundsPx.Width / ActualWidth : 1.0;
        public double CaptureScaleY =>
            ActualHeight > 0 ? _virtualBoundsPx.Height / ActualHeight : 1.0;

        /// <summary>
        /// Returns a fresh snapshot from the controller on each read rather than a live list.
        /// </summary>
        public IReadOnlyList<ScreenshotAnnotation> Annotations =>
            _annotationController.SnapshotAnnotations();

        public ScreenshotFrameOptions ActiveFrame => _activeFrame;

        public ScreenshotOverlayWindow(
            Win32ScreenCapture.CapturedDesktop desktop,
            System.Windows.DpiScale initialDpi,
            Func<System.Drawing.Rectangle, IReadOnlyList<ScreenshotAnnotation>, double, double, ScreenshotFrameOptions, System.Threading.Tasks.Task<bool>>? onSelectionCommittedAsync = null,
            Action? onOverlayVisible = null,
            Func<System.Drawing.Rectangle, double, double, System.Threading.Tasks.Task<OcrRecognitionResult>>? onOcrRequestedAsync = null,
            Action<string>? onOcrCopyText = null,
            Action<string>? onOcrSaveTextToLibrary = null,
            IReadOnlyList<Win32WindowElementDetector.SnapTarget>? snapTargets = null)
        {
            // Must run first: every named element used below (MagnifierImage, handles, tool
            // buttons, canvases) is created by it.
            InitializeComponent();

            _desktop = desktop;
            _virtualBoundsPx = desktop.VirtualBoundsPx;
            _snapTargets = snapTargets ?? Array.Empty<Win32WindowElementDetector.SnapTarget>();
            // The magnifier bitmap is 21x21 Bgr32, matching the 4-byte-per-pixel layout that
            // UpdateMagnifierPixels writes into _magnifierBuffer.
            _magnifierBitmap = new System.Windows.Media.Imaging.WriteableBitmap(
                MagnifierGridSize, MagnifierGridSize, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
            MagnifierImage.Source = _magnifierBitmap;
            _onSelectionCommittedAsync = onSelectionCommittedAsync;
            _onOverlayVisible = onOverlayVisible;
            _onOcrRequestedAsync = onOcrRequestedAsync;
            _onOcrCopyText = onOcrCopyText;
            _onOcrSaveTextToLibrary = onOcrSaveTextToLibrary;

            // The frozen capture is the background the user selects from, so the live desktop is
            // never shown during selection.
            DesktopImage.Source = desktop.FrozenSource;
            ColorSwatchDot.Background = _swatchBrush;

            _handles = new[]
            {
                HandleNW, HandleN, HandleNE, HandleE, HandleSE, HandleS, HandleSW, HandleW,
            };
            _toolButtons = new[]
            {
                RectToolBtn, EllipseToolBtn, ArrowToolBtn, PenToolBtn, MosaicToolBtn, TextToolBtn, StepNumberToolBtn,
            };

            // The annotation controller draws on AnnotationCanvas using the captured desktop. It
            // calls OnAnnotationsChanged after edits, which refreshes Undo and re-commits.
            _annotationController = new ScreenshotAnnotationCanvasController(AnnotationCanvas, desktop, OnAnnotationsChanged);
            _ocrController = new ScreenshotOcrOverlayController(OcrOverlayHost);
            // Selecting or clearing OCR words updates the copy buttons' enabled state and labels.
            _ocrController.SelectionChanged += (_, _) => SyncOcrToolbarState();

            _crosshairCursor = Win32CursorHelper.GetSharedColorfulCrosshairCursor() ?? System.Windows.Input.Cursors.Cross;
            // The window and the grid both get the crosshair. SetGridCursor also records it in
            // _lastAppliedCursor, so later identical requests are skipped.
            Cursor = _crosshairCursor;
            SetGridCursor(_crosshairCursor);

            // Guards against a zero or negative DPI scale by falling back to 1.0, which avoids
            // dividing by zero while sizing the window.
            double scaleX = initialDpi.DpiScaleX > 0 ? initialDpi.DpiScaleX : 1.0;
            double scaleY = initialDpi.DpiScaleY > 0 ? initialDpi.DpiScaleY : 1.0;
            // Converts the physical virtual-screen bounds to DIP. A left edge of -1920 px at scale
            // 1.5 gives Left = -1280 DIP. OnLoaded repeats this with the DPI the window actually
            // gets.
            Left = _virtualBoundsPx.Left / scaleX;
            Top = _virtualBoundsPx.Top / scaleY;
            Width = _virtualBoundsPx.Width / scaleX;
            Height = _virtualBoundsPx.Height / scaleY;

            // Stretches the guide lines and the full-screen dim to the initial size before any
            // layout pass.
            SyncFullScreenGeometry(Width, Height);

            // The toolbar's size depends on its content, such as the OCR bar replacing the main
            // row. Any size change re-anchors it to the settled selection while it is shown.
            ActionToolbar.SizeChanged += (_, _) =>
            {
                if (_hasSelection && ActionToolbar.Visibility == System.Windows.Visibility.Visible)
                {
                    PositionActionToolbar(_selection);
                }
            };

            // OnSourceInitialized adds the Alt-suppressing hook, OnLoaded fixes placement and
            // focus, OnContentRendered starts the animations and seeds the guides, and OnClosed
            // undoes the hook and invalidates pending work.
            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
            ContentRendered += OnContentRendered;
            PreviewKeyDown += OnPreviewKeyDown;
            PreviewKeyUp += OnPreviewKeyUp;
            Closed += OnClosed;
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Without a window handle there is no HwndSource to hook, so Alt suppression is simply
            // not installed.
            if (hwnd == IntPtr.Zero) return;
            _hwndSource = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
            _hwndSource?.AddHook(WndProcHook);
        }

        /// <summary>
        /// Window message hook that keeps Alt from opening or focusing the system menu. It marks
        /// only the system-menu key command and Alt system-key messages as handled, and returns
        /// zero for every message.
        /// </summary>
        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_SYSCOMMAND = 0x0112;
            const int SC_KEYMENU = 0xF100;
            const int WM_SYSKEYDOWN = 0x0104;
            const int WM_SYSKEYUP = 0x0105;
            const int VK_MENU = 0x12;

            // The low four bits of a WM_SYSCOMMAND wParam are used internally by Windows, so the
            // value is masked with 0xFFF0 before it is compared with SC_KEYMENU.
            if (msg == WM_SYSCOMMAND && ((wParam.ToInt64() & 0xFFF0L) == SC_KEYMENU))
            {
                handled = true;
                return IntPtr.Zero;
            }

            // Alt key down and up arrive as system-key messages. Handling them stops Windows from
            // entering menu mode on a plain Alt press.
            if (msg == WM_SYSKEYDOWN || msg == WM_SYSKEYUP)
            {
                if (wParam.ToInt32() == VK_MENU)
                {
                    handled = true;
                    return IntPtr.Zero;
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Stretches the crosshair guide lines to the given size and dims the whole area, which is
        /// the state used when no selection or snap preview exists.
        /// </summary>
        private void SyncFullScreenGeometry(double w, double h)
        {
            HorizontalGuideLine.X2 = w;
            VerticalGuideLine.Y2 = h;
            ResetDimFullScreen(w, h);
        }

        /// <summary>
        /// One strip, DimTop, covers the whole area and the other three are collapsed. Math.Max
        /// keeps a negative size from being assigned.
        /// </summary>
        private void ResetDimFullScreen(double w, double h)
        {
            Canvas.SetLeft(DimTop, 0);
            Canvas.SetTop(DimTop, 0);
            DimTop.Width = Math.Max(0, w);
            DimTop.Height = Math.Max(0, h);
            DimTop.Visibility = System.Windows.Visibility.Visible;
            DimBottom.Visibility = System.Windows.Visibility.Collapsed;
            DimLeft.Visibility = System.Windows.Visibility.Collapsed;
            DimRight.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Builds four dim strips around the selection so the hole stays clear. With w=1000, h=800
        /// and b=(100,200,300,150): top 1000x200, bottom at y=350 sized 1000x450, left at y=200
        /// sized 100x150, right at x=400 sized 600x150.
        /// </summary>
        private void UpdateDimStrips(SelectionBounds b)
        {
            // Before layout ActualWidth is 0, so the requested Width and Height are used instead.
            double w = ActualWidth > 0 ? ActualWidth : Width;
            double h = ActualHeight > 0 ? ActualHeight : Height;

            // A rectangle under 1 DIP in either direction has no visible hole, so the whole area
            // is dimmed.
            if (b.Width < 1 || b.Height < 1)
            {
                ResetDimFullScreen(w, h);
                return;
            }

            // Each edge is clamped into the window and the far edges are clamped to be no less
            // than the near ones. This keeps every strip size at zero or above even if the
            // selection extends past the screen.
            double left = Math.Clamp(b.X, 0, w);
            double top = Math.Clamp(b.Y, 0, h);
            double right = Math.Clamp(b.Right, left, w);
            double bottom = Math.Clamp(b.Bottom, top, h);

            double ih = Math.Max(0, bottom - top);

            // Top
            Canvas.SetLeft(DimTop, 0);
            Canvas.SetTop(DimTop, 0);
            DimTop.Width = w;
            DimTop.Height = top;
            // A strip with zero extent is collapsed instead of being left visible at zero size.
            DimTop.Visibility = top > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Bottom
            double bH = Math.Max(0, h - bottom);
            Canvas.SetLeft(DimBottom, 0);
            Canvas.SetTop(DimBottom, bottom);
            DimBottom.Width = w;
            DimBottom.Height = bH;
            DimBottom.Visibility = bH > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Left
            Canvas.SetLeft(DimLeft, 0);
            Canvas.SetTop(DimLeft, top);
            DimLeft.Width = left;
            DimLeft.Height = ih;
            DimLeft.Visibility = (left > 0 && ih > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Right
            double rW = Math.Max(0, w - right);
            Canvas.SetLeft(DimRight, right);
            Canvas.SetTop(DimRight, top);
            DimRight.Width = rW;
            DimRight.Height = ih;
            DimRight.Visibility = (rW > 0 && ih > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Repeats the placement with the DPI that the visual tree reports once loaded, which can
        /// differ from the DPI passed to the constructor.
        /// </summary>
        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DpiScale dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            Left = _virtualBoundsPx.Left / dpi.DpiScaleX;
            Top = _virtualBoundsPx.Top / dpi.DpiScaleY;
            Width = _virtualBoundsPx.Width / dpi.DpiScaleX;
            Height = _virtualBoundsPx.Height / dpi.DpiScaleY;

            SyncFullScreenGeometry(Width, Height);

            // 主屏精准居中：主屏原点相对虚拟屏左上角的 DIP 偏移
            // SystemParameters.PrimaryScreenWidth 即当前主显示器宽度（DIP）
            double primaryWidthDip = System.Windows.SystemParameters.PrimaryScreenWidth;
            // Physical (0,0) is the primary screen's origin, so negating the virtual origin in DIP
            // gives where the primary screen starts inside this window. A virtual left of -1920 px
            // at scale 1 puts it at 1920 DIP.
            double primaryLeftDip = 0 - _virtualBoundsPx.Left / dpi.DpiScaleX;
            double primaryTopDip = 0 - _virtualBoundsPx.Top / dpi.DpiScaleY;

            // 提示胶囊（宽 360）水平居中于主屏上部 34px 偏移处
            const double hintW = 360;
            const double hintTopOffset = 34;
            // Centres the 360-wide hint on the primary screen. A 1920 DIP primary screen at offset
            // 0 gives 780. The minimums of 20 and 24 keep it off the window edge.
            Canvas.SetLeft(InitialHintPill, Math.Max(20, primaryLeftDip + (primaryWidthDip - hintW) / 2.0));
            Canvas.SetTop(InitialHintPill, Math.Max(24, primaryTopDip + hintTopOffset));

            // The window is forced to the foreground and then activated and focused, so key
            // presses such as Escape reach it. Mouse.Synchronize refreshes the mouse state for the
            // newly shown window.
            Win32WindowStyles.ForceForegroundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);

            Activate();
            Focus();
            System.Windows.Input.Mouse.Synchronize();
        }

        /// <summary>
        /// Runs after the first render: notifies the caller, re-asserts the foreground, starts the
        /// entrance animations and seeds the guides from the current cursor.
        /// </summary>
        private void OnContentRendered(object? sender, EventArgs e)
        {
            _onOverlayVisible?.Invoke();

            Win32WindowStyles.ForceForegroundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            Activate();
            System.Windows.Input.Mouse.Synchronize();

            // The dim layer fades in over 110 ms, and the hint fades over 150 ms while sliding
            // down from -10 to 0 over 160 ms, all with the same quintic ease-out.
            var ease = new System.Windows.Media.Animation.QuinticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(110))
            {
                EasingFunction = ease,
            };
            DimOverlayLayer.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeIn);

            var hintFade = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = ease,
            };
            InitialHintPill.BeginAnimation(System.Windows.UIElement.OpacityProperty, hintFade);

            var hintSlide = new System.Windows.Media.Animation.DoubleAnimation(-10, 0, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = ease,
            };
            HintPillTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, hintSlide);

            // 窗口就绪后立刻用当前物理鼠标位置初始化瞄准线与信息胶囊，
            // 否则需要首次鼠标移动才会显示。
            if (Win32WindowStyles.GetCursorPos(out var seedScreenPt))
            {
                // Converts the physical cursor position to DIP relative to the window before
                // handing it to the guide update.
                var seedDipPt = PointFromScreen(new System.Windows.Point(seedScreenPt.X, seedScreenPt.Y));
                UpdateAimingGuides(seedDipPt, allowAutoSnap: true);
            }
        }

        /// <summary>
        /// Keys are handled in this order: Alt is swallowed, OCR-mode keys, Ctrl+Z undo,
        /// pass-through while text is edited, then Escape, Enter and the plain C colour copy.
        /// </summary>
        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.System)
            {
                if (e.SystemKey == System.Windows.Input.Key.LeftAlt || e.SystemKey == System.Windows.Input.Key.RightAlt)
                {
                    e.Handled = true;
                    return;
                }
            }

            // In OCR mode only Escape, Ctrl+C and Ctrl+A are acted on. Other keys return here
            // without reaching the selection shortcuts below.
            if (_ocrController.IsActive)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    ExitOcrMode();
                    e.Handled = true;
                    return;
                }
                if (e.Key == System.Windows.Input.Key.C
                    && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
                {
                    // Copies the selected words, or all recognised text when nothing is selected.
                    // Empty text invokes nothing, but the key is still marked handled.
                    string copyText = _ocrController.SelectedCount > 0 ? _ocrController.SelectedText : _ocrController.AllText;
                    if (!string.IsNullOrEmpty(copyText))
                    {
                        _onOcrCopyText?.Invoke(copyText);
                    }
                    e.Handled = true;
                    return;
                }
                if (e.Key == System.Windows.Input.Key.A
                    && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
                {
                    _ocrController.SelectAll();
                    e.Handled = true;
                    return;
                }
                return;
            }

            // Ctrl+Z is skipped while text is being edited so the editor can keep the key. The
            // event is marked handled only when Undo reports that something was undone.
            if (e.Key == System.Windows.Input.Key.Z
                && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control
                && !_annotationController.IsEditingText)
            {
                if (_annotationController.Undo())
                {
                    e.Handled = true;
                }
                return;
            }

            // While a text annotation is being edited, every remaining key goes to the editor,
            // including Escape and Enter.
            if (_annotationController.IsEditingText)
            {
                return;
            }

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape with a selection closes with CloseOnly. Without one it uses Cancel, which
                // is the only action that makes Complete set DialogResult to false.
                Complete(_hasSelection ? ScreenshotAction.CloseOnly : ScreenshotAction.Cancel);
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.Return && _hasSelection)
            {
                Complete(ScreenshotAction.CopyToClipboard);
                e.Handled = true;
                return;
            }

            // The plain C key, before any selection and while not dragging, copies the last
            // sampled colour through the Win32 clipboard using this window's handle.
            if (e.Key == System.Windows.Input.Key.C && !_hasSelection && _dragMode == SelectionDragMode.None
                && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                if (Win32Clipboard.WriteUnicodeText(new System.Windows.Interop.WindowInteropHelper(this).Handle, _lastSampledHex))
                {
                    // The check mark shows only on success. The next UpdateAimingGuides call
                    // replaces this text with the plain hex value.
                    CursorInfoText.Text = "✓ " + _lastSampledHex;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Marks Alt key-up handled so releasing Alt does not move focus to a menu, matching the
        /// key-down handling.
        /// </summary>
        private void OnPreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.LeftAlt || e.Key == System.Windows.Input.Key.RightAlt ||
                (e.Key == System.Windows.Input.Key.System && (e.SystemKey == System.Windows.Input.Key.LeftAlt || e.SystemKey == System.Windows.Input.Key.RightAlt)))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Routes a left press: clicks on the toolbar are ignored, OCR mode either lets the OCR
        /// overlay take the click or exits, annotation tools get the next chance, and anything else
        /// starts a selection drag.
        /// </summary>
        private void RootGrid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ActionToolbar.IsVisible && ActionToolbar.IsMouseOver)
            {
                return;
            }

            // A click outside the OCR overlay while OCR is active only leaves OCR mode. It does
            // not start a new selection.
            if (_ocrController.IsActive)
            {
                if (OcrOverlayHost.IsMouseOver)
                {
                    return;
                }
                ExitOcrMode();
                return;
            }

            System.Windows.Point pt = e.GetPosition(OverlayCanvas);

            // With a selection and an active tool, the annotation controller may claim the press.
            // If it declines, the press falls through and is treated as a selection press.
            if (_hasSelection && _annotationController.ActiveTool != AnnotationTool.None)
            {
                if (_annotationController.TryBeginInteraction(pt))
                {
                    if (_annotationController.IsDrawing)
                    {
                        // Mouse capture is taken only when a drawing has started, so strokes keep
                        // receiving moves after leaving the grid.
                        RootGrid.CaptureMouse();
                    }
                    e.Handled = true;
                    return;
                }
            }

            // Any pending text is committed before a selection press, so it is kept even if the
            // press replaces the selection.
            if (_annotationController.IsEditingText)
            {
                _annotationController.CommitPendingText();
            }

            // With a selection the hit test decides between move, the eight resize modes or a new
            // selection. Without one, every press starts a new selection.
            SelectionDragMode mode = _hasSelection
                ? ScreenshotSelectionGeometry.HitTest(_selection, pt.X, pt.Y)
                : SelectionDragMode.NewSelection;

            // A double click inside the selection, with no tool active, copies and closes in one
            // step.
            if (e.ClickCount == 2 && mode == SelectionDragMode.MoveSelection && _annotationController.ActiveTool == AnnotationTool.None)
            {
                Complete(ScreenshotAction.CopyToClipboard);
                e.Handled = true;
                return;
            }

            _dragMode = mode;
            _startDip = pt;
            // Records the pointer and the selection at the press. ApplyDrag works from both for
            // the whole drag.
            _dragOrigin = _selection;

            // 递增标注后台去抖代次号，使进行中的旧标注合成后台任务失效丢弃
            _commitGeneration++;

            // A new selection drops the copied state, turns the hover snap into the pending
            // fallback, starts a zero-size rectangle at the press point, and clears annotations,
            // tool, frame and Undo.
            if (_dragMode == SelectionDragMode.NewSelection)
            {
                _hasSelection = false;
                CopiedToClipboard = false;

                _pendingSnapBounds = _hoveredSnapBounds;
                _hoveredSnapBounds = null;

                _selection = new SelectionBounds(pt.X, pt.Y, 0, 0);
                _annotationController.Clear();
                SetActiveTool(AnnotationTool.None);
                SetFrameEnabled(false);
                UndoBtn.IsEnabled = false;
            }
            else
            {
                // Moving or resizing an existing selection must not fall back to a snapped window
                // on release.
                _pendingSnapBounds = null;
            }

            if (_dragMode == SelectionDragMode.MoveSelection)
            {
                // The guides would be misleading while moving the whole rectangle, so they are
                // hidden.
                HideAimingGuides();
            }

            // The hint and toolbar stay hidden for the whole drag. The release handler shows and
            // positions the toolbar again.
            InitialHintPill.Visibility = System.Windows.Visibility.Collapsed;
            ActionToolbar.Visibility = System.Windows.Visibility.Collapsed;

            // 拖拽中只做实时选框与锚点刷新，绝不触发 OnAnnotationsChanged 标注归一化反算，
            // 以免因当前选区尺寸尚不稳定导致已有标注在拖拽过程中发生瞬时漂移。
            UpdateSelectionVisuals(_selection, showCopiedSuffix: false, showHandles: _dragMode != SelectionDragMode.NewSelection);
            // Capturing the mouse keeps moves and the release arriving even when the pointer
            // leaves the grid mid-drag.
            RootGrid.CaptureMouse();
        }

        /// <summary>
        /// Pointer moves feed an annotation drawing, idle hover feedback, or the selection drag, in
        /// that order of precedence.
        /// </summary>
        private void RootGrid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // OCR mode owns the pointer, so neither hover feedback nor dragging happens here.
            if (_ocrController.IsActive)
            {
                return;
            }

            System.Windows.Point pt = e.GetPosition(OverlayCanvas);

            if (_annotationController.IsDrawing)
            {
                _annotationController.UpdateDrawing(pt);
                return;
            }

            // When idle, the cursor shape follows the hit area, and the guides with auto-snap run
            // only while nothing is selected.
            if (_dragMode == SelectionDragMode.None)
            {
                UpdateHoverCursor(pt);
                if (!_hasSelection)
                {
                    UpdateAimingGuides(pt, allowAutoSnap: true);
                }
                return;
            }

            // ApplyDrag derives the new rectangle from the mode, the press origin, the press point
            // and the current point, and receives the window's actual size.
            _selection = ScreenshotSelectionGeometry.ApplyDrag(
                _dragMode, _dragOrigin, _startDip.X, _startDip.Y, pt.X, pt.Y, ActualWidth, ActualHeight);
            UpdateSelectionVisuals(_selection, showCopiedSuffix: false, showHandles: _dragMode != SelectionDragMode.NewSelection);

            // The guides follow the pointer for new selections and resizes, but auto-snap is
            // disabled because a drag is in progress.
            if (_dragMode != SelectionDragMode.MoveSelection)
            {
                UpdateAimingGuides(pt, allowAutoSnap: false);
            }
            else
            {
                HideAimingGuides();
            }
        }

        /// <summary>
        /// Finishes a drawing or a selection drag. A release that leaves no valid rectangle, even
        /// after the snap fallback, returns the overlay to its initial state.
        /// </summary>
        private void RootGrid_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_ocrController.IsActive)
            {
                return;
            }

            if (_annotationController.IsDrawing)
            {
                if (RootGrid.IsMouseCaptured)
                {
                    RootGrid.ReleaseMouseCapture();
                }
                // The release position is passed so the final point of the stroke or shape is
                // included.
                _annotationController.FinishDrawing(e.GetPosition(OverlayCanvas));
                return;
            }

            // A release without a matching press, for example after a click on the toolbar, is
            // ignored.
            if (_dragMode == SelectionDragMode.None)
            {
                return;
            }

            _dragMode = SelectionDragMode.None;
            if (RootGrid.IsMouseCaptured)
            {
                RootGrid.ReleaseMouseCapture();
            }

            // A plain click leaves an invalid dragged rectangle. In that case the window previewed
            // under the cursor at the press becomes the selection.
            if (!_selection.IsValid && _pendingSnapBounds.HasValue && _pendingSnapBounds.Value.IsValid)
            {
                _selection = _pendingSnapBounds.Value;
            }
            _pendingSnapBounds = null;
            _hoveredSnapBounds = null;

            // Nothing usable was selected, so the dim, border, badge, toolbar and handles are
            // reset and the hint and crosshair are shown again.
            if (!_selection.IsValid)
            {
                _hasSelection = false;
                CopiedToClipboard = false;

                ResetDimFullScreen(ActualWidth, ActualHeight);
                SelectionBorder.Visibility = System.Windows.Visibility.Collapsed;
                FramePreviewBorder.Visibility = System.Windows.Visibility.Collapsed;
                AnnotationCanvas.Visibility = System.Windows.Visibility.Collapsed;
                SizeBadge.Visibility = System.Windows.Visibility.Collapsed;
                ActionToolbar.Visibility = System.Windows.Visibility.Collapsed;
                SetHandlesVisibility(System.Windows.Visibility.Collapsed);
                InitialHintPill.Visibility = System.Windows.Visibility.Visible;
                SetGridCursor(_crosshairCursor);

                // Reseeds the guides and auto-snap at the release point so hover feedback resumes
                // immediately.
                UpdateAimingGuides(e.GetPosition(OverlayCanvas), allowAutoSnap: true);
                return;
            }

            _hasSelection = true;
            HideAimingGuides();

            // Physical crop taken at release. At scale 1.5 an X of 100.4 DIP gives 150.6, which
            // rounds to 151 px.
            SelectedRegionPx = ConvertDipToPhysicalCrop(_selection);
            CopiedToClipboard = false;
            UpdateSelectionVisuals(_selection, showCopiedSuffix: false, showHandles: true);
            PositionActionToolbar(_selection);
            AnimateToolbarEntrance();
            UpdateHoverCursor(e.GetPosition(OverlayCanvas));

            // Each settled selection starts a background commit with the current region,
            // annotations and frame.
            TriggerAsyncClipboardCommit();
        }

        /// <summary>
        /// Called by the annotation controller after each change. Undo is refreshed every time, but
        /// re-committing only happens for a settled selection, so changes during a drag are not
        /// committed.
        /// </summary>
        private void OnAnnotationsChanged()
        {
            UndoBtn.IsEnabled = _annotationController.HasAnnotations;
            if (!_hasSelection || _dragMode != SelectionDragMode.None)
            {
                return;
            }
            CopiedToClipboard = false;

            System.Drawing.Rectangle physicalRect = ConvertDipToPhysicalCrop(_selection);
            // The badge drops the copied wording until the new commit reports success.
            SizeBadgeText.Text = $"{physicalRect.Width} × {physicalRect.Height} px";

            TriggerAsyncClipboardCommit();
        }

        /// <summary>
        /// Bumps the generation so older commits still running become stale. It captures region,
        /// annotations, frame and scales now, so later UI changes cannot alter this commit.
        /// </summary>
        private void TriggerAsyncClipboardCommit()
        {
            int gen = ++_commitGeneration;
            var region = SelectedRegionPx;
            var annotations = _annotationController.SnapshotAnnotations();
            var frame = _activeFrame;
            double sx = CaptureScaleX;
            double sy = CaptureScaleY;
            // Fire and forget: the task is not awaited, and its outcome is applied only if its
            // generation is still the latest.
            _ = CommitSelectionInBackgroundAsync(region, annotations, sx, sy, frame, gen);
        }

        /// <summary>
        /// Awaits the caller's commit callback and applies the result only when no newer commit,
        /// press or close has bumped the generation and the window is still loaded.
        /// </summary>
        private async System.Threading.Tasks.Task CommitSelectionInBackgroundAsync(
            System.Drawing.Rectangle region,
            IReadOnlyList<ScreenshotAnnotation> annotations,
            double scaleX,
            double scaleY,
            ScreenshotFrameOptions frame,
            int generation)
        {
            if (_onSelectionCommittedAsync == null)
            {
                return;
            }

            bool success = await _onSelectionCommittedAsync(region, annotations, scaleX, scaleY, frame);
            // A mismatch means the selection changed or the window closed while the callback ran,
            // so the result is dropped.
            if (generation != _commitGeneration || !IsLoaded)
            {
                return;
            }
            CopiedToClipboard = success;
            // The copied badge shows only for a settled selection. During a drag the badge keeps
            // showing live sizes.
            if (success && _hasSelection && _dragMode == SelectionDragMode.None)
            {
                System.Drawing.Rectangle physicalRect = ConvertDipToPhysicalCrop(_selection);
                SizeBadgeText.Text = AppLocalization.F("Str_ShotCopiedBadge", physicalRect.Width, physicalRect.Height);
            }
        }

        /// <summary>
        /// Right-click backs out one level: leave OCR, else cancel a pending text edit, else close
        /// the overlay as Escape does.
        /// </summary>
        private void RootGrid_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_ocrController.IsActive)
            {
                ExitOcrMode();
                e.Handled = true;
                return;
            }

            if (_annotationController.IsEditingText)
            {
                _annotationController.CancelPendingText();
                e.Handled = true;
                return;
            }
            Complete(_hasSelection ? ScreenshotAction.CloseOnly : ScreenshotAction.Cancel);
            e.Handled = true;
        }

        /// <summary>
        /// The toggle's IsChecked already reflects the click. Unchecking the active tool sets None,
        /// and checking another tool switches to it. Tags that do not parse as a tool are ignored.
        /// </summary>
        private void ToolButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Primitives.ToggleButton button)
            {
                return;
            }
            if (button.Tag is not string tag)
            {
                return;
            }
            if (!Enum.TryParse(tag, out AnnotationTool tool))
            {
                return;
            }
            // The toolbar is re-anchored because the style bar's visibility, and so the toolbar's
            // size, may change.
            SetActiveTool(button.IsChecked == true ? tool : AnnotationTool.None);
            if (_hasSelection)
            {
                PositionActionToolbar(_selection);
            }
        }

        /// <summary>
        /// Commits pending text first so switching tools does not lose it. It then syncs every
        /// toggle, so at most the matching button stays checked, and sets which style sub-bars are
        /// visible.
        /// </summary>
        private void SetActiveTool(AnnotationTool tool)
        {
            if (_annotationController.IsEditingText)
            {
                _annotationController.CommitPendingText();
            }
            _annotationController.ActiveTool = tool;

            foreach (System.Windows.Controls.Primitives.ToggleButton toolButton in _toolButtons)
            {
                bool isSelected = toolButton.Tag is string tag && Enum.TryParse(tag, out AnnotationTool parsedTool) && parsedTool == tool;
                toolButton.IsChecked = isSelected;
            }
            AnnotationStyleBar.Visibility = tool == AnnotationTool.None
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            // Mosaic hides the colour swatches while keeping the rest of the style bar.
            ColorSwatchesPanel.Visibility = tool == AnnotationTool.Mosaic
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;

            // Choosing any tool closes the frame style bar so the two bars are not shown at once.
            if (tool != AnnotationTool.None)
            {
                FrameStyleBar.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggles the frame from the button's new check state. Turning it on clears the annotation
        /// tool and opens the style bar. With a selection, the preview, toolbar position and
        /// background commit are refreshed.
        /// </summary>
        private void FrameButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool enable = FrameToolBtn.IsChecked == true;
            SetFrameEnabled(enable);
            if (enable)
            {
                SetActiveTool(AnnotationTool.None);
                FrameStyleBar.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                FrameStyleBar.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (_hasSelection)
            {
                UpdateFramePreviewVisual(_selection);
                PositionActionToolbar(_selection);
                TriggerAsyncClipboardCommit();
            }
        }

        /// <summary>
        /// Builds the active frame from the remembered style and colour with a 2 px border
        /// thickness, or sets None, and refreshes the on-screen preview.
        /// </summary>
        private void SetFrameEnabled(bool enabled)
        {
            FrameToolBtn.IsChecked = enabled;
            _activeFrame = enabled
                ? new ScreenshotFrameOptions(_preferredFrameStyle, _frameBorderArgb, BorderThicknessPx: 2)
                : ScreenshotFrameOptions.None;

            if (!enabled)
            {
                FrameStyleBar.Visibility = System.Windows.Visibility.Collapsed;
            }

            UpdateFramePreviewVisual(_selection);
        }

        /// <summary>
        /// Picking a style stores it and turns the frame on, re-committing when a selection exists.
        /// Tags that do not name a frame style are ignored.
        /// </summary>
        private void FrameStyle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton rb && rb.Tag is string tag)
            {
                if (Enum.TryParse(tag, out ScreenshotFrameStyle style))
                {
                    _preferredFrameStyle = style;
                    SetFrameEnabled(true);
                    if (_hasSelection)
                    {
                        TriggerAsyncClipboardCommit();
                    }
                }
            }
        }

        /// <summary>
        /// The tag is parsed as hexadecimal ARGB with the invariant culture. The colour always
        /// updates the stored value, but is applied and committed only while the frame is on.
        /// </summary>
        private void FrameColor_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton rb && rb.Tag is string tag)
            {
                if (uint.TryParse(tag, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint argb))
                {
                    _frameBorderArgb = argb;
                    if (FrameToolBtn.IsChecked == true)
                    {
                        SetFrameEnabled(true);
                        if (_hasSelection)
                        {
                            TriggerAsyncClipboardCommit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The preview border sits outside the selection by its own thickness t and is 2t larger,
        /// so its inner edge lines up with the selection. With Card at (100,100,200,150) the border
        /// is placed at (95,95) with size 210x160.
        /// </summary>
        private void UpdateFramePreviewVisual(SelectionBounds b)
        {
            // Without a settled selection, with the frame off, or for a degenerate rectangle, no
            // preview is shown.
            if (!_hasSelection || _activeFrame.Style == ScreenshotFrameStyle.None || b.Width < 1 || b.Height < 1)
            {
                FramePreviewBorder.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // A new brush is created from the stored ARGB on each refresh.
            System.Windows.Media.Color colorMedia = ArgbToMediaColor(_activeFrame.BorderArgb);
            FramePreviewBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(colorMedia);

            switch (_activeFrame.Style)
            {
                case ScreenshotFrameStyle.Minimal:
                    FramePreviewBorder.BorderThickness = new System.Windows.Thickness(2.5);
                    FramePreviewBorder.CornerRadius = new System.Windows.CornerRadius(0);
                    Canvas.SetLeft(FramePreviewBorder, b.X - 2.5);
                    Canvas.SetTop(FramePreviewBorder, b.Y - 2.5);
                    FramePreviewBorder.Width = b.Width + 5.0;
                    FramePreviewBorder.Height = b.Height + 5.0;
                    break;
                case ScreenshotFrameStyle.Card:
                    FramePreviewBorder.BorderThickness = new System.Windows.Thickness(5.0);
                    FramePreviewBorder.CornerRadius = new System.Windows.CornerRadius(10.0);
                    Canvas.SetLeft(FramePreviewBorder, b.X - 5.0);
                    Canvas.SetTop(FramePreviewBorder, b.Y - 5.0);
                    FramePreviewBorder.Width = b.Width + 10.0;
                    FramePreviewBorder.Height = b.Height + 10.0;
                    break;
                case ScreenshotFrameStyle.Elevated:
                    FramePreviewBorder.BorderThickness = new System.Windows.Thickness(7.0);
                    FramePreviewBorder.CornerRadius = new System.Windows.CornerRadius(12.0);
                    Canvas.SetLeft(FramePreviewBorder, b.X - 7.0);
                    Canvas.SetTop(FramePreviewBorder, b.Y - 7.0);
                    FramePreviewBorder.Width = b.Width + 14.0;
                    FramePreviewBorder.Height = b.Height + 14.0;
                    break;
            }

            FramePreviewBorder.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>截图识字：冻结截图直接识别，复用现有选区与后继操作流程，无需先截图转屏幕 OCR。</summary>
        private async void OcrButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // OCR needs a settled selection and a callback. Otherwise the button does nothing.
            if (!_hasSelection || _onOcrRequestedAsync == null)
            {
                return;
            }

            // Switches the UI into OCR mode: no tool, no frame bar, no handles, and the OCR bar
            // replaces the main toolbar row.
            SetActiveTool(AnnotationTool.None);
            FrameStyleBar.Visibility = System.Windows.Visibility.Collapsed;
            SetHandlesVisibility(System.Windows.Visibility.Collapsed);
            MainToolbarRow.Visibility = System.Windows.Visibility.Collapsed;
            OcrActionBar.Visibility = System.Windows.Visibility.Visible;
            SizeBadgeText.Text = AppLocalization.T("Str_ShotOcrHint");

            // The OCR overlay is laid over the selection in DIP and shows a loading state while
            // recognition runs.
            _ocrController.UpdateFrame(_selection.X, _selection.Y, _selection.Width, _selection.Height);
            _ocrController.ShowLoading();
            PositionActionToolbar(_selection);

            OcrRecognitionResult result;
            // The generation is bumped before awaiting. The result is dropped if another request
            // or ExitOcrMode bumped it, the window unloaded, or OCR mode ended meanwhile.
            int gen = ++_ocrGeneration;
            result = await _onOcrRequestedAsync(SelectedRegionPx, CaptureScaleX, CaptureScaleY);
            if (gen != _ocrGeneration || !IsLoaded || !_ocrController.IsActive)
            {
                return;
            }
            // Results are laid out against the selection's DIP size so the word boxes line up with
            // the frozen image.
            _ocrController.DisplayResult(result, _selection.Width, _selection.Height);
            SyncOcrToolbarState();
        }

        /// <summary>
        /// The copy-selected button is enabled only with a selection and shows its count. Save and
        /// copy-all need recognised text. The split button names the mode it will switch to.
        /// </summary>
        private void SyncOcrToolbarState()
        {
            int selectedCount = _ocrController.SelectedCount;
            bool hasResult = _ocrController.HasRecognizedText;

            OcrCopySelectedBtn.IsEnabled = selectedCount > 0;
            OcrCopySelectedBtn.Content = selectedCount > 0
                ? AppLocalization.F("Str_ShotOcrCopySelectedCount", selectedCount)
                : AppLocalization.T("Str_ShotOcrCopySelected");

            OcrSaveClipBtn.IsEnabled = hasResult;
            OcrCopyAllBtn.IsEnabled = hasResult;
            OcrSplitModeBtn.Content = AppLocalization.T(_ocrController.IsCharSplitMode ? "Str_ShotOcrSmartPhrase" : "Str_ShotOcrSplitChars");
        }

        /// <summary>
        /// Copies only the selected words. Empty selections do nothing, so the user stays in OCR
        /// mode.
        /// </summary>
        private void OcrCopySelected_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string text = _ocrController.SelectedText;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            _onOcrCopyText?.Invoke(text);
            ExitOcrMode();
            // This runs after ExitOcrMode on purpose, because ExitOcrMode rewrites the badge
            // through UpdateSelectionVisuals first.
            SizeBadgeText.Text = AppLocalization.T("Str_ToastOcrCopied");
        }

        private void OcrSaveClip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Saves the selected words, or all text when nothing is selected, then leaves OCR mode
            // with a saved notice.
            string text = _ocrController.SelectedCount > 0 ? _ocrController.SelectedText : _ocrController.AllText;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            _onOcrSaveTextToLibrary?.Invoke(text);
            ExitOcrMode();
            SizeBadgeText.Text = AppLocalization.T("Str_ToastSnippetSaved");
        }

        private void OcrCopyAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string text = _ocrController.AllText;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            _onOcrCopyText?.Invoke(text);
            ExitOcrMode();
            SizeBadgeText.Text = AppLocalization.T("Str_ToastOcrCopied");
        }

        /// <summary>
        /// Switching between character and phrase splitting relays out the result with the
        /// selection's size and refreshes the button label.
        /// </summary>
        private void OcrToggleSplitMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _ocrController.ToggleSplitMode(_selection.Width, _selection.Height);
            SyncOcrToolbarState();
        }

        private void OcrSelectAll_Click(object sender, System.Windows.RoutedEventArgs e) => _ocrController.SelectAll();

        private void OcrClearSelection_Click(object sender, System.Windows.RoutedEventArgs e) => _ocrController.ClearSelection();

        private void OcrBack_Click(object sender, System.Windows.RoutedEventArgs e) => ExitOcrMode();

        /// <summary>
        /// Leaving OCR bumps the OCR generation, so an in-flight recognition is discarded. It also
        /// restores the main toolbar, handles and badge.
        /// </summary>
        private void ExitOcrMode()
        {
            _ocrGeneration++;
            _ocrController.Hide();
            OcrActionBar.Visibility = System.Windows.Visibility.Collapsed;
            MainToolbarRow.Visibility = System.Windows.Visibility.Visible;
            if (_hasSelection)
            {
                // The badge gets the copied wording again if the last background commit succeeded.
                UpdateSelectionVisuals(_selection, showCopiedSuffix: CopiedToClipboard, showHandles: true);
                PositionActionToolbar(_selection);
            }
        }

        private void StrokeSize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton rb && rb.Tag is string tag)
            {
                // The invariant culture makes a tag such as "2.5" parse the same in every locale.
                if (double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double width))
                {
                    _annotationController.ActiveStrokeWidth = width;
                }
            }
        }

        private void ColorSwatch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton rb && rb.Tag is string tag)
            {
                // Hexadecimal ARGB tag. Tags that fail to parse leave the current colour
                // unchanged.
                if (uint.TryParse(tag, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint argb))
                {
                    _annotationController.ActiveArgbColor = argb;
                }
            }
        }

        /// <summary>
        /// Unlike Ctrl+Z, this does not check whether text is being edited.
        /// </summary>
        private void UndoButton_Click(object sender, System.Windows.RoutedEventArgs e) => _annotationController.Undo();

        /// <summary>
        /// Moves the crosshair and info pill, samples the pixel under the pointer, refreshes the
        /// magnifier and, when allowed, the auto-snap preview.
        /// </summary>
        private void UpdateAimingGuides(System.Windows.Point pt, bool allowAutoSnap = true)
        {
            // The guides are hidden before layout, during OCR and for a settled selection. They
            // show only while selecting, dragging a new selection or resizing.
            if (ActualWidth <= 0 || ActualHeight <= 0 || _ocrController.IsActive || (_hasSelection && _dragMode == SelectionDragMode.None))
            {
                HideAimingGuides();
                return;
            }

            double x = Math.Clamp(pt.X, 0, ActualWidth);
            double y = Math.Clamp(pt.Y, 0, ActualHeight);

            // The lines are moved through their transforms rather than by rewriting their
            // coordinates.
            HorizontalGuideTransform.Y = y;
            VerticalGuideTransform.X = x;

            if (HorizontalGuideLine.Visibility != System.Windows.Visibility.Visible)
            {
                HorizontalGuideLine.Visibility = System.Windows.Visibility.Visible;
                VerticalGuideLine.Visibility = System.Windows.Visibility.Visible;
            }

            // DIP to physical mapping. With 3840 px over 2560 DIP the scale is 1.5, so x = 100.3
            // gives 150.45, which rounds to pixel 150.
            double scaleX = _virtualBoundsPx.Width / ActualWidth;
            double scaleY = _virtualBoundsPx.Height / ActualHeight;

            int px = (int)Math.Round(x * scaleX);
            int py = (int)Math.Round(y * scaleY);

            System.Drawing.Color pixelColor = _desktop.SamplePixel(px, py);
            UpdateMagnifierPixels(px, py);

            // Formats the sample as #RRGGBB, two uppercase hex digits per channel, for both the
            // label and the C-key copy.
            _lastSampledHex = $"#{pixelColor.R:X2}{pixelColor.G:X2}{pixelColor.B:X2}";
            _swatchBrush.Color = System.Windows.Media.Color.FromRgb(pixelColor.R, pixelColor.G, pixelColor.B);
            CursorCoordText.Text = $"{px}, {py}";
            CursorInfoText.Text = _lastSampledHex;

            if (CursorInfoPill.Visibility != System.Windows.Visibility.Visible)
            {
                CursorInfoPill.Visibility = System.Windows.Visibility.Visible;
            }

            // The 142x160 pill sits 18 DIP right of and below the pointer unless it would come
            // within 6 DIP of the edge, then it flips 14 DIP to the other side. With ActualWidth
            // 1920 and x = 1800 it goes to 1644.
            double pillW = 142;
            double pillH = 160;
            double pillLeft = x + 18 + pillW > ActualWidth - 6 ? Math.Max(6, x - pillW - 14) : x + 18;
            double pillTop = y + 18 + pillH > ActualHeight - 6 ? Math.Max(6, y - pillH - 14) : y + 18;

            Canvas.SetLeft(CursorInfoPill, pillLeft);
            Canvas.SetTop(CursorInfoPill, pillTop);

            // 仅在尚无选区且未拖拽时做窗口自动吸附预览。
            if (allowAutoSnap && !_hasSelection && _dragMode == SelectionDragMode.None)
            {
                // Auto-snap receives physical coordinates because the snap targets are stored in
                // pixels.
                UpdateAutoSnapHover(px, py, scaleX, scaleY);
            }
        }

        /// <summary>
        /// Copies the 21x21 block centred on the given pixel from the capture into the magnifier
        /// bitmap. Pixels beyond the capture edge are filled with a fixed colour so the grid keeps
        /// its size near borders.
        /// </summary>
        private void UpdateMagnifierPixels(int centerPx, int centerPy)
        {
            byte[] pixels = _desktop.Pixels;
            int w = _desktop.PixelWidth;
            int h = _desktop.PixelHeight;
            int stride = _desktop.Stride;

            // An empty capture leaves the magnifier unchanged.
            if (pixels.Length == 0 || w <= 0 || h <= 0)
            {
                return;
            }

            const int size = MagnifierGridSize;
            int idx = 0;

            for (int dy = -MagnifierHalf; dy <= MagnifierHalf; dy++)
            {
                int py = centerPy + dy;
                bool yInBounds = py >= 0 && py < h;
                // The row offset is computed even for rows outside the image, but it is only used
                // when yInBounds is true.
                int rowBase = py * stride;

                for (int dx = -MagnifierHalf; dx <= MagnifierHalf; dx++)
                {
                    int px = centerPx + dx;
                    if (yInBounds && px >= 0 && px < w)
                    {
                        // The capture is read as 4 bytes per pixel, so px << 2 equals px * 4. Its
                        // first three bytes are copied in order into the Bgr32 buffer, and the
                        // fourth byte is set to 255.
                        int offset = rowBase + (px << 2);
                        _magnifierBuffer[idx] = pixels[offset];
                        _magnifierBuffer[idx + 1] = pixels[offset + 1];
                        _magnifierBuffer[idx + 2] = pixels[offset + 2];
                        _magnifierBuffer[idx + 3] = 255;
                    }
                    else
                    {
                        _magnifierBuffer[idx] = 24;
                        _magnifierBuffer[idx + 1] = 24;
                        _magnifierBuffer[idx + 2] = 28;
                        _magnifierBuffer[idx + 3] = 255;
                    }
                    idx += 4;
                }
            }

            // The destination stride is 21 * 4 = 84 bytes, matching the packed scratch buffer.
            _magnifierBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, size, size), _magnifierBuffer, stride: size * 4, offset: 0);
        }

        /// <summary>
        /// 自动窗口捕捉：鼠标移动到任一窗口上时，
        /// 以物理像素坐标命中窗口列表，自动预览选区。
        /// 由 UpdateAimingGuides 在 MouseMove 时调用。
        /// </summary>
        private void UpdateAutoSnapHover(int px, int py, double scaleX, double scaleY)
        {
            // The detector picks the target rectangle under the physical point, or none.
            System.Drawing.Rectangle? targetOpt = Win32WindowElementDetector.FindBestTargetAt(_snapTargets, px, py);

            // With no target the preview is cleared, but only if one was shown, so repeated moves
            // over empty space do not reset the UI each time.
            if (!targetOpt.HasValue)
            {
                if (_hoveredSnapBounds.HasValue)
                {
                    _hoveredSnapBounds = null;
                    ResetDimFullScreen(ActualWidth, ActualHeight);
                    SelectionBorder.Visibility = System.Windows.Visibility.Collapsed;
                    SizeBadge.Visibility = System.Windows.Visibility.Collapsed;
                }
                return;
            }

            System.Drawing.Rectangle target = targetOpt.Value;
            // Physical to DIP by dividing by the scale. A 1500 px wide window at scale 1.5
            // previews as 1000 DIP.
            double x = target.X / scaleX;
            double y = target.Y / scaleY;
            double newW = target.Width / scaleX;
            double newH = target.Height / scaleY;
            var newBounds = new SelectionBounds(x, y, newW, newH);

            // If every edge moved less than half a DIP, the preview is left untouched, which
            // avoids re-layout while moving within one window.
            if (_hoveredSnapBounds.HasValue &&
                Math.Abs(_hoveredSnapBounds.Value.X - newBounds.X) < 0.5 &&
                Math.Abs(_hoveredSnapBounds.Value.Y - newBounds.Y) < 0.5 &&
                Math.Abs(_hoveredSnapBounds.Value.Width - newBounds.Width) < 0.5 &&
                Math.Abs(_hoveredSnapBounds.Value.Height - newBounds.Height) < 0.5)
            {
                return;
            }
            _hoveredSnapBounds = newBounds;

            // 选区内镂空，四周 4 个 Dim 铺盖
            UpdateDimStrips(newBounds);

            // The border is drawn 2 DIP outside the rectangle, as for a real selection, but
            // without handles because this is only a preview.
            SelectionBorder.Visibility = System.Windows.Visibility.Visible;
            Canvas.SetLeft(SelectionBorder, x - 2.0);
            Canvas.SetTop(SelectionBorder, y - 2.0);
            SelectionBorder.Width = newBounds.Width + 4.0;
            SelectionBorder.Height = newBounds.Height + 4.0;
            SetHandlesVisibility(System.Windows.Visibility.Collapsed);

            // The badge shows the target's physical size straight from the detector, without the
            // px suffix.
            SizeBadgeText.Text = $"{target.Width} × {target.Height}";
            SizeBadge.Visibility = System.Windows.Visibility.Visible;
            // The badge goes above the rectangle when there are at least 32 DIP, otherwise just
            // inside its top. Its left edge is kept between 4 and ActualWidth - 180.
            double badgeTop = y >= 32 ? y - 30 : y + 6;
            double badgeLeft = Math.Clamp(x, 4, Math.Max(4, ActualWidth - 180));
            Canvas.SetLeft(SizeBadge, badgeLeft);
            Canvas.SetTop(SizeBadge, badgeTop);
        }

        private void HideAimingGuides()
        {
            HorizontalGuideLine.Visibility = System.Windows.Visibility.Collapsed;
            VerticalGuideLine.Visibility = System.Windows.Visibility.Collapsed;
            CursorInfoPill.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Precedence: arrow over the toolbar, crosshair without a selection, I-beam or cross
        /// inside the selection with a tool, otherwise the cursor for the hit-tested drag mode.
        /// </summary>
        private void UpdateHoverCursor(System.Windows.Point pt)
        {
            if (ActionToolbar.IsVisible && ActionToolbar.IsMouseOver)
            {
                SetGridCursor(System.Windows.Input.Cursors.Arrow);
                return;
            }

            if (!_hasSelection)
            {
                SetGridCursor(_crosshairCursor);
                return;
            }
            // The inside test includes the edges, so a tool cursor wins over resize cursors right
            // on the border.
            if (_annotationController.ActiveTool != AnnotationTool.None
                && pt.X >= _selection.X && pt.X <= _selection.Right && pt.Y >= _selection.Y && pt.Y <= _selection.Bottom)
            {
                SetGridCursor(_annotationController.ActiveTool == AnnotationTool.Text
                    ? System.Windows.Input.Cursors.IBeam
                    : System.Windows.Input.Cursors.Cross);
                return;
            }
            SelectionDragMode mode = ScreenshotSelectionGeometry.HitTest(_selection, pt.X, pt.Y);
            SetGridCursor(GetCursorForMode(mode));
        }

        /// <summary>缓存并应用光标，切换相同光标时直接跳过。</summary>
        private void SetGridCursor(System.Windows.Input.Cursor cursor)
        {
            // Comparison is by reference, so the same cursor instance is not reassigned on every
            // mouse move.
            if (ReferenceEquals(_lastAppliedCursor, cursor))
            {
                return;
            }
            _lastAppliedCursor = cursor;
            RootGrid.Cursor = cursor;
        }

        /// <summary>
        /// Opposite corners share a diagonal cursor and opposite edges share a straight one.
        /// MoveSelection uses SizeAll, and anything else, including NewSelection, uses the
        /// crosshair.
        /// </summary>
        private System.Windows.Input.Cursor GetCursorForMode(SelectionDragMode mode)
        {
            switch (mode)
            {
                case SelectionDragMode.ResizeNW:
                case SelectionDragMode.ResizeSE:
                    return System.Windows.Input.Cursors.SizeNWSE;
                case SelectionDragMode.ResizeNE:
                case SelectionDragMode.ResizeSW:
                    return System.Windows.Input.Cursors.SizeNESW;
                case SelectionDragMode.ResizeN:
                case SelectionDragMode.ResizeS:
                    return System.Windows.Input.Cursors.SizeNS;
                case SelectionDragMode.ResizeW:
                case SelectionDragMode.ResizeE:
                    return System.Windows.Input.Cursors.SizeWE;
                case SelectionDragMode.MoveSelection:
                    return System.Windows.Input.Cursors.SizeAll;
                default:
                    return _crosshairCursor;
            }
        }

        /// <summary>
        /// Redraws everything tied to a rectangle: dim strips, annotation frame, frame preview,
        /// border, optional handles and size badge. Rectangles under 1 DIP collapse it all back to
        /// a full dim.
        /// </summary>
        private void UpdateSelectionVisuals(SelectionBounds bounds, bool showCopiedSuffix, bool showHandles = true)
        {
            if (bounds.Width < 1 || bounds.Height < 1)
            {
                ResetDimFullScreen(ActualWidth, ActualHeight);
                SelectionBorder.Visibility = System.Windows.Visibility.Collapsed;
                FramePreviewBorder.Visibility = System.Windows.Visibility.Collapsed;
                AnnotationCanvas.Visibility = System.Windows.Visibility.Collapsed;
                SizeBadge.Visibility = System.Windows.Visibility.Collapsed;
                SetHandlesVisibility(System.Windows.Visibility.Collapsed);
                return;
            }

            UpdateDimStrips(bounds);

            // The annotation controller gets the selection and the current capture scales on each
            // redraw, including during drags.
            _annotationController.UpdateSelectionFrame(bounds.X, bounds.Y, bounds.Width, bounds.Height, CaptureScaleX, CaptureScaleY);
            UpdateFramePreviewVisual(bounds);

            SelectionBorder.Visibility = System.Windows.Visibility.Visible;
            Canvas.SetLeft(SelectionBorder, bounds.X - 2);
            Canvas.SetTop(SelectionBorder, bounds.Y - 2);
            SelectionBorder.Width = bounds.Width + 4;
            SelectionBorder.Height = bounds.Height + 4;

            if (showHandles)
            {
                PositionHandles(bounds);
                SetHandlesVisibility(System.Windows.Visibility.Visible);
            }
            else
            {
                SetHandlesVisibility(System.Windows.Visibility.Collapsed);
            }

            // The badge shows physical pixels, with the localised copied wording when
            // showCopiedSuffix is set.
            System.Drawing.Rectangle physicalRect = ConvertDipToPhysicalCrop(bounds);
            SizeBadgeText.Text = showCopiedSuffix
                ? AppLocalization.F("Str_ShotCopiedBadge", physicalRect.Width, physicalRect.Height)
                : $"{physicalRect.Width} × {physicalRect.Height} px";
            SizeBadge.Visibility = System.Windows.Visibility.Visible;

            double badgeTop = bounds.Y >= 32 ? bounds.Y - 30 : bounds.Y + 6;
            // The right-hand limit here is ActualWidth - 200, leaving room for the longer text
            // this badge can show.
            double badgeLeft = Math.Clamp(bounds.X, 4, Math.Max(4, ActualWidth - 200));
            Canvas.SetLeft(SizeBadge, badgeLeft);
            Canvas.SetTop(SizeBadge, badgeTop);
        }

        /// <summary>
        /// Eight handles: the corners, plus the midpoints of each edge computed from the centre cx,
        /// cy.
        /// </summary>
        private void PositionHandles(SelectionBounds b)
        {
            double cx = b.X + b.Width / 2.0;
            double cy = b.Y + b.Height / 2.0;

            PlaceHandle(HandleNW, b.X, b.Y);
            PlaceHandle(HandleN, cx, b.Y);
            PlaceHandle(HandleNE, b.Right, b.Y);
            PlaceHandle(HandleE, b.Right, cy);
            PlaceHandle(HandleSE, b.Right, b.Bottom);
            PlaceHandle(HandleS, cx, b.Bottom);
            PlaceHandle(HandleSW, b.X, b.Bottom);
            PlaceHandle(HandleW, b.X, cy);
        }

        private static void PlaceHandle(System.Windows.Controls.Border handle, double centerX, double centerY)
        {
            Canvas.SetLeft(handle, centerX - HandleHalfSize);
            Canvas.SetTop(handle, centerY - HandleHalfSize);
        }

        private void SetHandlesVisibility(System.Windows.Visibility visibility)
        {
            foreach (System.Windows.Controls.Border h in _handles)
            {
                h.Visibility = visibility;
            }
        }

        /// <summary>
        /// Places the toolbar near the selection. A collapsed element measures to zero size in WPF,
        /// so it is made Hidden just for the measure and then collapsed again.
        /// </summary>
        private void PositionActionToolbar(SelectionBounds b)
        {
            bool wasHidden = ActionToolbar.Visibility == System.Windows.Visibility.Collapsed;
            if (wasHidden)
            {
                ActionToolbar.Visibility = System.Windows.Visibility.Hidden;
            }
            ActionToolbar.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double desiredWidth = ActionToolbar.DesiredSize.Width > 0 ? ActionToolbar.DesiredSize.Width : ActionToolbar.ActualWidth;
            double desiredHeight = ActionToolbar.DesiredSize.Height > 0 ? ActionToolbar.DesiredSize.Height : ActionToolbar.ActualHeight;
            if (wasHidden)
            {
                ActionToolbar.Visibility = System.Windows.Visibility.Collapsed;
            }

            // If measuring still gives no size, the fixed 540x42 estimate is used for placement.
            if (desiredWidth <= 0)
            {
                desiredWidth = 540;
            }
            if (desiredHeight <= 0)
            {
                desiredHeight = 42;
            }

            // The toolbar is right-aligned with the selection when it fits, otherwise centred on
            // it. A selection at X=100 of width 300 with a 540 wide toolbar gives -20, which the
            // clamp moves to 8.
            double left = desiredWidth <= b.Width ? b.Right - desiredWidth : b.X + (b.Width - desiredWidth) * 0.5;
            left = Math.Clamp(left, 8, Math.Max(8, ActualWidth - desiredWidth - 8));
            double top;

            // Prefers 10 DIP below the selection, then 10 DIP above, and if neither fits it
            // overlaps the selection's bottom edge from inside.
            if (b.Bottom + 10 + desiredHeight <= ActualHeight - 8)
            {
                top = b.Bottom + 10;
            }
            else if (b.Y - 10 - desiredHeight >= 8)
            {
                top = b.Y - 10 - desiredHeight;
            }
            else
            {
                top = Math.Max(8, b.Bottom - desiredHeight - 10);
            }

            Canvas.SetLeft(ActionToolbar, left);
            Canvas.SetTop(ActionToolbar, top);
        }

        /// <summary>
        /// Makes the toolbar visible and fades it in over 130 ms while sliding it up 6 DIP over 140
        /// ms.
        /// </summary>
        private void AnimateToolbarEntrance()
        {
            ActionToolbar.Visibility = System.Windows.Visibility.Visible;
            var ease = new System.Windows.Media.Animation.QuinticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130))
            {
                EasingFunction = ease,
            };
            ActionToolbar.BeginAnimation(System.Windows.UIElement.OpacityProperty, fade);

            var slide = new System.Windows.Media.Animation.DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = ease,
            };
            ToolbarTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
        }

        /// <summary>
        /// Scales each value and rounds to the nearest pixel. Width and height are at least 1. At
        /// scale 1.5, (10.2, 20.7, 0.3, 100) gives x 15, y 31, width 1 (0.45 rounds to 0, then
        /// raised) and height 150.
        /// </summary>
        private System.Drawing.Rectangle ConvertDipToPhysicalCrop(SelectionBounds bounds)
        {
            double scaleX = CaptureScaleX;
            double scaleY = CaptureScaleY;

            int x = (int)Math.Round(bounds.X * scaleX);
            int y = (int)Math.Round(bounds.Y * scaleY);
            int w = Math.Max(1, (int)Math.Round(bounds.Width * scaleX));
            int h = Math.Max(1, (int)Math.Round(bounds.Height * scaleY));

            return new System.Drawing.Rectangle(x, y, w, h);
        }

        /// <summary>
        /// Unpacks 0xAARRGGBB with alpha in the top byte, so 0x80FF0000 gives alpha 128 and red
        /// 255.
        /// </summary>
        private static System.Windows.Media.Color ArgbToMediaColor(uint argb)
        {
            return System.Windows.Media.Color.FromArgb(
                (byte)((argb >> 24) & 0xFF), (byte)((argb >> 16) & 0xFF), (byte)((argb >> 8) & 0xFF), (byte)(argb & 0xFF));
        }

        private void ArchiveToCacheButton_Click(object sender, System.Windows.RoutedEventArgs e) => Complete(ScreenshotAction.ArchiveToScreenshotCache);

        private void SaveToClipButton_Click(object sender, System.Windows.RoutedEventArgs e) => Complete(ScreenshotAction.SaveToLibraryAndCopy);

        private void SavePngButton_Click(object sender, System.Windows.RoutedEventArgs e) => Complete(ScreenshotAction.SavePngFile);

        /// <summary>
        /// Same rule as Escape: CloseOnly when a selection exists, otherwise Cancel.
        /// </summary>
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e) => Complete(_hasSelection ? ScreenshotAction.CloseOnly : ScreenshotAction.Cancel);

        /// <summary>
        /// Commits pending text so it is part of the result, records the action and closes. Setting
        /// DialogResult requires the window to have been opened with ShowDialog; it is true for
        /// every action except Cancel.
        /// </summary>
        private void Complete(ScreenshotAction action)
        {
            _annotationController.CommitPendingText();
            ChosenAction = action;
            DialogResult = action != ScreenshotAction.Cancel;
            Close();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // 窗口关闭后使进行中的标注合成后台任务及 OCR 异步回填失效
            _commitGeneration++;
            // The OCR counter is bumped alongside the commit counter so an awaiting
            // OcrButton_Click discards its result.
            _ocrGeneration++;

            // 移除消息钩子，解除 Alt 拦截
            _hwndSource?.RemoveHook(WndProcHook);
            // Cleared so the hook is only removed once.
            _hwndSource = null;

            // Drops the image control's reference to the frozen desktop frame once the overlay is
            // gone.
            DesktopImage.Source = null;
        }
    }
}
