/*
 * Opens one cached screenshot for editing. The PNG is decoded into a BGRA pixel buffer, and the
 * canvas is sized in device-independent units by dividing the pixel size by the capture scale.
 * Drawing is handed to the annotation controller and text recognition to the OCR overlay
 * controller. Toolbar handlers switch between annotation tools, an optional decorative frame and
 * OCR mode; the mouse handlers and annotation shortcuts do nothing while OCR is active. Output
 * buttons render annotations and frame onto the full-size pixels and pass the result to callbacks
 * supplied by the owner, which decide where it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using CynoTra.Models;
using CynoTra.Native;
using CynoTra.Services;
using CynoTra.Views.Controllers;
using static CynoTra.Native.Win32ScreenCapture;

namespace CynoTra.Views
{
    public partial class ScreenshotEditorWindow : Window
    {
        /// <summary>
        /// Source of capture scale, header metadata, saved annotations, saved frame and the
        /// suggested file name.
        /// </summary>
        private readonly ScreenshotCacheEntry _entry;
        /// <summary>
        /// Unannotated base image pixels. The same buffer goes to the annotation controller, the
        /// OCR service and the final render.
        /// </summary>
        private readonly byte[] _rawBgraPixels;
        private readonly int _pixelWidth;
        private readonly int _pixelHeight;
        /// <summary>
        /// Bytes per pixel row, as reported by the PNG decoder. It is passed along with the buffer
        /// wherever the buffer goes.
        /// </summary>
        private readonly int _stride;
        private readonly double _dipWidth;
        private readonly double _dipHeight;
        /// <summary>
        /// Physical pixels per DIP. They fall back to 1.0 when the entry stores zero or a negative
        /// value, so the divisions below never use a non-positive scale.
        /// </summary>
        private readonly double _scaleX;
        private readonly double _scaleY;

        private readonly ToggleButton[] _toolButtons;
        private readonly ScreenshotAnnotationCanvasController _annotationController;
        private readonly ScreenshotOcrOverlayController _ocrController;

        /// <summary>
        /// Owner-supplied actions. The window only renders or collects text and calls these;
        /// storage and clipboard work happen inside them.
        /// </summary>
        private readonly Action<CroppedImageData, IReadOnlyList<ScreenshotAnnotation>, ScreenshotFrameOptions> _onSaveCache;
        private readonly Func<CroppedImageData, bool> _onCopyImage;
        private readonly Action<CroppedImageData> _onSaveToClip;
        private readonly Action<string> _onCopyOcrText;
        private readonly Action<string> _onSaveOcrText;

        /// <summary>
        /// Remembered even while the frame is switched off, so turning the frame back on restores
        /// the last chosen style.
        /// </summary>
        private ScreenshotFrameStyle _preferredFrameStyle = ScreenshotFrameStyle.Minimal;
        /// <summary>
        /// Also compared against fixed swatch values in SyncFrameControls to decide which colour
        /// radio shows as checked.
        /// </summary>
        private uint _frameBorderArgb = 0xFFD1D1D6; // 银灰色
        /// <summary>
        /// What the preview shows and what gets rendered on output. It is None whenever the frame
        /// toggle is off.
        /// </summary>
        private ScreenshotFrameOptions _activeFrame = ScreenshotFrameOptions.None;
        /// <summary>
        /// Bumped at each OCR start and on each OCR exit. An awaited OCR result is shown only if
        /// the counter still matches the value taken when recognition began.
        /// </summary>
        private int _ocrGeneration;

        public ScreenshotEditorWindow(
            ScreenshotCacheEntry entry,
            byte[] rawPngBytes,
            Action<CroppedImageData, IReadOnlyList<ScreenshotAnnotation>, ScreenshotFrameOptions> onSaveCache,
            Func<CroppedImageData, bool> onCopyImage,
            Action<CroppedImageData> onSaveToClip,
            Action<string> onCopyOcrText,
            Action<string> onSaveOcrText)
        {
            InitializeComponent();

            _entry = entry;
            _onSaveCache = onSaveCache;
            _onCopyImage = onCopyImage;
            _onSaveToClip = onSaveToClip;
            _onCopyOcrText = onCopyOcrText;
            _onSaveOcrText = onSaveOcrText;

            // 加载底图像素
            var decoded = Win32ScreenCapture.DecodePngToBgra(rawPngBytes);
            _rawBgraPixels = decoded.bgraBuffer;
            _pixelWidth = decoded.pixelWidth;
            _pixelHeight = decoded.pixelHeight;
            _stride = decoded.stride;
            // Example: a 2880 px wide capture with ScaleX 1.5 gives 2880 / 1.5 = 1920 DIP.
            // Math.Max keeps each side at least 1 DIP.
            _scaleX = entry.ScaleX > 0 ? entry.ScaleX : 1.0;
            _scaleY = entry.ScaleY > 0 ? entry.ScaleY : 1.0;
            _dipWidth = Math.Max(1, _pixelWidth / _scaleX);
            _dipHeight = Math.Max(1, _pixelHeight / _scaleY);

            // 设置底图及画框容器
            SourceImage.Source = decoded.imageSource;
            CanvasSurface.Width = _dipWidth;
            CanvasSurface.Height = _dipHeight;
            SourceImage.Width = _dipWidth;
            SourceImage.Height = _dipHeight;

            // 设置头部元信息
            var capturedAt = DateTimeOffset.FromUnixTimeMilliseconds(entry.CapturedAtUtc).ToLocalTime();
            var timeText = capturedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            // An empty or whitespace app name falls back to the localized desktop label.
            var appName = string.IsNullOrWhiteSpace(entry.TargetAppName) ? AppLocalization.T("Str_ShotCacheDesktopTarget") : entry.TargetAppName;
            TargetInfoText.Text = $"{appName} · {timeText}";
            // The window title is left out when it is empty or equals the app name (ignoring
            // case), so the header does not repeat the same text.
            MetaInfoText.Text = string.IsNullOrWhiteSpace(entry.TargetWindowTitle) || string.Equals(entry.TargetWindowTitle, appName, StringComparison.OrdinalIgnoreCase)
                ? $"{_pixelWidth} × {_pixelHeight} px"
                : $"{entry.TargetWindowTitle} · {_pixelWidth} × {_pixelHeight} px";

            _toolButtons = new[] { RectToolBtn, EllipseToolBtn, ArrowToolBtn, PenToolBtn, MosaicToolBtn, TextToolBtn, StepNumberToolBtn };
            // The controller gets the base pixels and a change callback. The selection frame then
            // covers the whole image at origin 0,0, because this editor always works on the full
            // capture.
            _annotationController = new ScreenshotAnnotationCanvasController(AnnotationCanvas, _rawBgraPixels, _pixelWidth, _pixelHeight, _stride, OnAnnotationsChanged);
            _annotationController.UpdateSelectionFrame(0, 0, _dipWidth, _dipHeight, _scaleX, _scaleY);
            _annotationController.LoadAnnotations(entry.Annotations);
            // Reflects annotations loaded from the cache. Later changes reach the button through
            // OnAnnotationsChanged.
            UndoBtn.IsEnabled = _annotationController.HasAnnotations;

            _ocrController = new ScreenshotOcrOverlayController(OcrOverlayHost);
            // Keeps the copy-selected count and button states current as words are selected in the
            // overlay.
            _ocrController.SelectionChanged += (_, _) => SyncOcrToolbarState();

            // 初始化高级画框状态
            var frame = entry.Frame ?? ScreenshotFrameOptions.None;
            // A stored colour of 0 is treated as unset and replaced with the silver default. A
            // saved None frame still keeps a nonzero colour for later use.
            _frameBorderArgb = frame.BorderArgb != 0 ? frame.BorderArgb : 0xFFD1D1D6;
            // A saved None style leaves the toggle unchecked, _activeFrame as None and the
            // preferred style at Minimal.
            if (frame.Style != ScreenshotFrameStyle.None)
            {
                _preferredFrameStyle = frame.Style;
                _activeFrame = frame;
                FrameToolBtn.IsChecked = true;
            }
            // Radios are synced from state first; the preview is then applied from _activeFrame.
            SyncFrameControls();
            ApplyFramePreview();
            // PreviewKeyDown tunnels from the window down, so these shortcuts are seen before
            // focused child controls get the key.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // In OCR mode only Esc, Ctrl+C and Ctrl+A are handled. Every other key returns
            // unhandled, so the annotation shortcuts below are never reached.
            if (_ocrController.IsActive)
            {
                if (e.Key == Key.Escape)
                {
                    ExitOcrMode();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    // Copies the selected words, or all recognized text when nothing is selected.
                    // Unlike the toolbar buttons, this leaves OCR mode open.
                    var text = _ocrController.SelectedCount > 0 ? _ocrController.SelectedText : _ocrController.AllText;
                    if (!string.IsNullOrEmpty(text))
                    {
                        _onCopyOcrText(text);
                        StatusFeedbackText.Text = AppLocalization.T("Str_ToastOcrCopied");
                    }
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    _ocrController.SelectAll();
                    e.Handled = true;
                    return;
                }
                return;
            }

            // Ctrl+Z is skipped while a text annotation is being edited. The key is marked handled
            // only when Undo reports it removed something.
            if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && !_annotationController.IsEditingText)
            {
                if (_annotationController.Undo()) e.Handled = true;
                return;
            }
            // Esc closes the window, but not while text is being edited; the key is then left
            // unhandled.
            if (!_annotationController.IsEditingText && e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void CanvasSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Canvas clicks are ignored during OCR so they do not start annotations under the
            // overlay.
            if (_ocrController.IsActive) return;
            var p = e.GetPosition(CanvasSurface);
            if (_annotationController.TryBeginInteraction(p))
            {
                // The mouse is captured only when the interaction started a drawing, so moves and
                // the release still arrive here if the pointer leaves the canvas.
                if (_annotationController.IsDrawing) CanvasSurface.CaptureMouse();
                e.Handled = true;
            }
        }

        private void CanvasSurface_MouseMove(object sender, MouseEventArgs e)
        {
            if (_ocrController.IsActive) return;
            if (_annotationController.IsDrawing) _annotationController.UpdateDrawing(e.GetPosition(CanvasSurface));
        }

        private void CanvasSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_ocrController.IsActive) return;
            if (_annotationController.IsDrawing)
            {
                // Capture is released before the drawing is finished. The final point is still
                // taken relative to the canvas, even if it lies outside it.
                if (CanvasSurface.IsMouseCaptured) CanvasSurface.ReleaseMouseCapture();
                _annotationController.FinishDrawing(e.GetPosition(CanvasSurface));
            }
        }

        private void OnAnnotationsChanged() => UndoBtn.IsEnabled = _annotationController.HasAnnotations;

        private void ToolButton_Click(object sender, RoutedEventArgs e)
        {
            // Each tool button's Tag holds an AnnotationTool name. A missing or unparseable tag
            // makes the click do nothing.
            if (sender is not ToggleButton tb || tb.Tag is not string tagText) return;
            if (!Enum.TryParse<AnnotationTool>(tagText, out var tool)) return;
            // Clicking the already active tool unchecks it, which maps to AnnotationTool.None.
            SetActiveTool(tb.IsChecked == true ? tool : AnnotationTool.None);
        }

        private void SetActiveTool(AnnotationTool tool)
        {
            // Pending text is committed first so that switching tools never discards a half-typed
            // annotation.
            if (_annotationController.IsEditingText)
            {
                _annotationController.CommitPendingText();
            }
            _annotationController.ActiveTool = tool;
            // Makes the toggle buttons behave like a radio group: at most the matching button
            // stays checked, and None unchecks them all.
            foreach (var btn in _toolButtons)
            {
                var isMatch = btn.Tag is string tag && Enum.TryParse<AnnotationTool>(tag, out var t) && t == tool;
                btn.IsChecked = isMatch;
            }

            // 根据当前工具，动态折叠 / 展开具体样式条
            AnnotationStyleBar.Visibility = tool != AnnotationTool.None ? Visibility.Visible : Visibility.Collapsed;

            // 马赛克工具选中时，隐藏颜色选项（因为它是通过底图像素块混淆的）
            ColorSwatchesPanel.Visibility = tool == AnnotationTool.Mosaic ? Visibility.Collapsed : Visibility.Visible;

            // 当激活任何布局标注时，如果外框面板正开展，自动折叠外框面板保持页面清爽
            if (tool != AnnotationTool.None)
            {
                FrameStyleBar.Visibility = Visibility.Collapsed;
            }

            // Cursor hints the mode: arrow with no tool, I-beam for text, crosshair for every
            // drawing tool.
            CanvasSurface.Cursor = tool switch
            {
                AnnotationTool.None => Cursors.Arrow,
                AnnotationTool.Text => Cursors.IBeam,
                _ => Cursors.Cross
            };
        }

        private void FrameButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggling on rebuilds the options from the preferred style and colour with a fixed
            // third argument of 2. Toggling off sets None, so nothing is drawn or rendered.
            var isOn = FrameToolBtn.IsChecked == true;
            _activeFrame = isOn ? new ScreenshotFrameOptions(_preferredFrameStyle, _frameBorderArgb, 2) : ScreenshotFrameOptions.None;

            if (isOn)
            {
                SetActiveTool(AnnotationTool.None); // 开启外框时自动中立化画笔工具
                FrameStyleBar.Visibility = Visibility.Visible;
            }
            else
            {
                FrameStyleBar.Visibility = Visibility.Collapsed;
            }
            ApplyFramePreview();
        }

        /// <summary>
        /// Choosing a style checks the frame toggle even if it was off and activates the style at
        /// once. Unlike FrameButton_Click, this neither resets the tool nor touches the style bar.
        /// </summary>
        private void FrameStyle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string tag && Enum.TryParse<ScreenshotFrameStyle>(tag, out var style))
            {
                _preferredFrameStyle = style;
                FrameToolBtn.IsChecked = true;
                _activeFrame = new ScreenshotFrameOptions(_preferredFrameStyle, _frameBorderArgb, 2);
                ApplyFramePreview();
            }
        }

        private void FrameColor_Click(object sender, RoutedEventArgs e)
        {
            // Tag is parsed as hex ARGB. While the frame is off, the colour is only stored for the
            // next time it is turned on.
            if (sender is RadioButton rb && rb.Tag is string tag && uint.TryParse(tag, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var argb))
            {
                _frameBorderArgb = argb;
                if (FrameToolBtn.IsChecked == true)
                {
                    _activeFrame = new ScreenshotFrameOptions(_preferredFrameStyle, _frameBorderArgb, 2);
                    ApplyFramePreview();
                }
            }
        }

        /// <summary>
        /// Colour radios match exact ARGB values, so a cached colour not among these four leaves
        /// every colour radio unchecked.
        /// </summary>
        private void SyncFrameControls()
        {
            FrameMinimalRadio.IsChecked = _preferredFrameStyle == ScreenshotFrameStyle.Minimal;
            FrameCardRadio.IsChecked = _preferredFrameStyle == ScreenshotFrameStyle.Card;
            FrameElevatedRadio.IsChecked = _preferredFrameStyle == ScreenshotFrameStyle.Elevated;

            FrameColorSilver.IsChecked = _frameBorderArgb == 0xFFD1D1D6;
            FrameColorDark.IsChecked = _frameBorderArgb == 0xFF1D1D1F;
            FrameColorOrange.IsChecked = _frameBorderArgb == 0xFFFF6B00;
            FrameColorBlue.IsChecked = _frameBorderArgb == 0xFF007AFF;
        }

        /// <summary>
        /// Styles only the on-screen container. The exported image gets its frame from _activeFrame
        /// inside the renderer, not from these values.
        /// </summary>
        private void ApplyFramePreview()
        {
            if (_activeFrame.Style == ScreenshotFrameStyle.None)
            {
                FrameContainer.Background = Brushes.Transparent;
                FrameContainer.BorderThickness = new Thickness(0);
                FrameContainer.Padding = new Thickness(0);
                FrameContainer.CornerRadius = new CornerRadius(0);
                return;
            }

            // Shift binds tighter than &, so each byte is (argb >> n) & 0xFF. Example: 0xFFD1D1D6
            // gives A=0xFF, R=0xD1, G=0xD1, B=0xD6.
            var borderBrush = new SolidColorBrush(Color.FromArgb(
                (byte)(_activeFrame.BorderArgb >> 24 & 0xFF),
                (byte)(_activeFrame.BorderArgb >> 16 & 0xFF),
                (byte)(_activeFrame.BorderArgb >> 8 & 0xFF),
                (byte)(_activeFrame.BorderArgb & 0xFF)));

            // Minimal draws only a border around the image. Card and Elevated add a light
            // background, padding and rounded corners, with Elevated using the larger padding and
            // radius.
            switch (_activeFrame.Style)
            {
                case ScreenshotFrameStyle.Minimal:
                    FrameContainer.Background = Brushes.Transparent;
                    FrameContainer.BorderBrush = borderBrush;
                    FrameContainer.BorderThickness = new Thickness(2.5);
                    FrameContainer.Padding = new Thickness(0);
                    FrameContainer.CornerRadius = new CornerRadius(0);
                    break;

                case ScreenshotFrameStyle.Card:
                    FrameContainer.Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF7, 0xF9));
                    FrameContainer.BorderBrush = borderBrush;
                    FrameContainer.BorderThickness = new Thickness(1.5);
                    FrameContainer.Padding = new Thickness(12);
                    FrameContainer.CornerRadius = new CornerRadius(10);
                    break;

                case ScreenshotFrameStyle.Elevated:
                    FrameContainer.Background = new SolidColorBrush(Color.FromRgb(0xF2, 0xF3, 0xF7));
                    FrameContainer.BorderBrush = borderBrush;
                    FrameContainer.BorderThickness = new Thickness(2);
                    FrameContainer.Padding = new Thickness(18);
                    FrameContainer.CornerRadius = new CornerRadius(12);
                    break;
            }
        }

        /// <summary>
        /// Invariant culture keeps decimal tags such as 2.5 parsing the same on every locale.
        /// Unparseable tags are ignored.
        /// </summary>
        private void StrokeSize_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string tag && double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
            {
                _annotationController.ActiveStrokeWidth = d;
            }
        }

        private void ColorSwatch_Click(object sender, RoutedEventArgs e)
        {
            // Hex ARGB tag, read the same way as the frame colour swatches.
            if (sender is RadioButton rb && rb.Tag is string tag && uint.TryParse(tag, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var argb))
            {
                _annotationController.ActiveArgbColor = argb;
            }
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e) => _annotationController.Undo();

        /// <summary>
        /// This async void handler switches the toolbar to the OCR action bar. It sizes the overlay
        /// to the image in DIP and shows a loading state before recognition starts.
        /// </summary>
        private async void OcrButton_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTool(AnnotationTool.None);
            FrameStyleBar.Visibility = Visibility.Collapsed;
            MainToolbarRow.Visibility = Visibility.Collapsed;
            OcrActionBar.Visibility = Visibility.Visible;
            OcrOverlayHost.Width = _dipWidth;
            OcrOverlayHost.Height = _dipHeight;
            _ocrController.ShowLoading();

            // Takes a generation number before awaiting. Recognition runs through Task.Run on the
            // thread pool, and the continuation returns to the UI thread.
            var generation = ++_ocrGeneration;
            var result = await Task.Run(() => WindowsOcrService.RecognizeBgraAsync(_rawBgraPixels, _pixelWidth, _pixelHeight, _stride, _scaleX, _scaleY));
            // The result is dropped when OCR was restarted or exited meanwhile, when the window is
            // no longer loaded, or when the overlay has been hidden.
            if (generation != _ocrGeneration || !IsLoaded || !_ocrController.IsActive) return;
            _ocrController.DisplayResult(result, _dipWidth, _dipHeight);
            SyncOcrToolbarState();
        }

        private void SyncOcrToolbarState()
        {
            var selCount = _ocrController.SelectedCount;
            var hasText = _ocrController.HasRecognizedText;
            OcrCopySelectedBtn.IsEnabled = selCount > 0;
            // When something is selected, the label includes the count, for example a localized
            // copy-selected label with 3.
            OcrCopySelectedBtn.Content = selCount > 0
                ? AppLocalization.F("Str_ShotOcrCopySelectedCount", selCount)
                : AppLocalization.T("Str_ShotOcrCopySelected");
            OcrSaveClipBtn.IsEnabled = hasText;
            OcrCopyAllBtn.IsEnabled = hasText;
            // The label names the mode that clicking will switch to, not the current one.
            OcrSplitModeBtn.Content = AppLocalization.T(_ocrController.IsCharSplitMode ? "Str_ShotOcrSmartPhrase" : "Str_ShotOcrSplitChars");
        }

        /// <summary>
        /// Copies only the selection; with nothing selected it does nothing and stays in OCR mode.
        /// </summary>
        private void OcrCopySelected_Click(object sender, RoutedEventArgs e)
        {
            var text = _ocrController.SelectedText;
            if (string.IsNullOrEmpty(text)) return;
            _onCopyOcrText(text);
            StatusFeedbackText.Text = AppLocalization.T("Str_ToastOcrCopied");
            ExitOcrMode();
        }

        private void OcrSaveClip_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to all recognized text when nothing is selected. On success it goes to
            // the owner's OCR save callback, shows the copied toast and leaves OCR mode.
            var text = _ocrController.SelectedCount > 0 ? _ocrController.SelectedText : _ocrController.AllText;
            if (string.IsNullOrEmpty(text)) return;
            _onSaveOcrText(text);
            StatusFeedbackText.Text = AppLocalization.T("Str_ToastOcrCopied");
            ExitOcrMode();
        }

        private void OcrCopyAll_Click(object sender, RoutedEventArgs e)
        {
            // Copies all recognized text regardless of selection, then leaves OCR mode.
            var text = _ocrController.AllText;
            if (string.IsNullOrEmpty(text)) return;
            _onCopyOcrText(text);
            StatusFeedbackText.Text = AppLocalization.T("Str_ToastOcrCopied");
            ExitOcrMode();
        }

        private void OcrToggleSplitMode_Click(object sender, RoutedEventArgs e)
        {
            // Needs the DIP size because the split mode change re-lays out the recognized boxes
            // over the image.
            _ocrController.ToggleSplitMode(_dipWidth, _dipHeight);
            SyncOcrToolbarState();
        }

        private void OcrSelectAll_Click(object sender, RoutedEventArgs e) => _ocrController.SelectAll();

        private void OcrClearSelection_Click(object sender, RoutedEventArgs e) => _ocrController.ClearSelection();

        private void OcrBack_Click(object sender, RoutedEventArgs e) => ExitOcrMode();

        private void ExitOcrMode()
        {
            // Invalidates any recognition still running, so its late result is discarded by the
            // check in OcrButton_Click.
            _ocrGeneration++;
            _ocrController.Hide();
            OcrActionBar.Visibility = Visibility.Collapsed;
            MainToolbarRow.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Commits pending text first so text still in the editor is included. It then renders the
        /// full-image rectangle in pixel coordinates, with the annotations, scale and active frame,
        /// into PNG and DIB data.
        /// </summary>
        private CroppedImageData RenderCurrentImage()
        {
            _annotationController.CommitPendingText();
            var annotations = _annotationController.SnapshotAnnotations();
            return Win32ScreenCapture.CropToPngAndDib(
                _rawBgraPixels, _pixelWidth, _pixelHeight, _stride, new System.Drawing.Rectangle(0, 0, _pixelWidth, _pixelHeight), annotations, _scaleX, _scaleY, _activeFrame);
        }

        private void SaveChangesButton_Click(object sender, RoutedEventArgs e)
        {
            var rendered = RenderCurrentImage();
            // Besides the flattened image, the cache gets the editable annotation list and frame.
            // These are what the constructor reloads through LoadAnnotations and entry.Frame the
            // next time the editor opens.
            _onSaveCache(rendered, _annotationController.SnapshotAnnotations(), _activeFrame);
            Close();
        }

        private void CopyImageButton_Click(object sender, RoutedEventArgs e)
        {
            var rendered = RenderCurrentImage();
            // The toast shows the rendered size only when the callback reports success. The window
            // stays open either way.
            if (_onCopyImage(rendered))
            {
                StatusFeedbackText.Text = AppLocalization.F("Str_ToastShotCopied", rendered.Width, rendered.Height);
            }
        }

        private void SaveToClipButton_Click(object sender, RoutedEventArgs e)
        {
            var rendered = RenderCurrentImage();
            // The owner callback receives the rendered image, then the editor closes.
            _onSaveToClip(rendered);
            Close();
        }

        private void SavePngButton_Click(object sender, RoutedEventArgs e)
        {
            var rendered = RenderCurrentImage();
            var dialog = new SaveFileDialog
            {
                Title = AppLocalization.T("Str_ShotSaveDialogTitle"),
                Filter = "PNG (*.png)|*.png",
                FileName = ScreenshotCacheService.BuildSuggestedFileName(_entry.TargetAppName, _entry.CapturedAtUtc)
            };
            // Rendering happens before the dialog, so cancelling discards that work and writes
            // nothing, leaving the window open.
            if (dialog.ShowDialog(this) != true) return;
            // Writes the rendered PNG bytes, replacing any existing file at the chosen path.
            File.WriteAllBytes(dialog.FileName, rendered.PngBytes);
            StatusFeedbackText.Text = AppLocalization.T("Str_ToastShotSavedPng");
        }
    }
}
