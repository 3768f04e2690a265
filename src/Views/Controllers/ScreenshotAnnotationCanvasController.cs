/*
 * Manages the annotation layer drawn on a WPF Canvas over a screenshot selection. Mouse input
 * arrives in overlay coordinates and becomes both an annotation record and a matching visual
 * element. Call UpdateSelectionFrame first to set the selection origin and the
 * overlay-to-source-pixel scale; every later method depends on them. A drag runs
 * TryBeginInteraction, then UpdateDrawing on each move, then FinishDrawing. Text is typed into an
 * inline TextBox that is committed on Enter, on focus loss or on the next click. Mosaic visuals
 * are cut from the source pixel buffer and passed to ScreenshotAnnotationRenderer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CynoTra.Models;
using CynoTra.Native;
using CynoTra.Services;

namespace CynoTra.Views.Controllers
{
    /// <summary>
    /// 截图请求共享的标注工具叠加层状态与交互。
    /// 由框选确认层与钉贴后的标注图钉窗口共同使用——两条路径的标注工具行为一致。
    /// </summary>
    public sealed class ScreenshotAnnotationCanvasController
    {
        /// <summary>
        /// Holds every preview, committed visual and inline text box; Clear empties all of its
        /// children, so it should carry only this controller's elements.
        /// </summary>
        private readonly Canvas _canvas;
        /// <summary>
        /// The source buffer, its size and its stride are read only when a mosaic visual is built.
        /// Rows are stride bytes apart and each pixel takes four bytes.
        /// </summary>
        private readonly byte[] _sourcePixels;             // 源截图 BGRA bytes（用于马赛克）
        private readonly int _sourcePixelWidth;            // 源截图像素宽度
        private readonly int _sourcePixelHeight;           // 源截图像素高度
        private readonly int _sourceStride;                // 源截图步幅
        /// <summary>
        /// Invoked after an annotation is committed or undone. Clear, LoadAnnotations and cancelled
        /// text do not raise it.
        /// </summary>
        private readonly Action _onAnnotationsChanged;

        /// <summary>
        /// Parallel lists: _visuals[i] is the element drawn for _annotations[i]. Every add path
        /// appends to both together, and Undo relies on this to remove the matching element by
        /// index.
        /// </summary>
        private readonly List<ScreenshotAnnotation> _annotations = new List<ScreenshotAnnotation>();
        private readonly List<UIElement> _visuals = new List<UIElement>();

        /// <summary>
        /// Read again at each step of a drag, so changing it between TryBeginInteraction and
        /// FinishDrawing changes which branch the later calls take.
        /// </summary>
        public AnnotationTool ActiveTool { get; set; }
        public uint ActiveArgbColor { get; set; } = 0xFFFF3B30; // 默认红色
        public double ActiveStrokeWidth { get; set; } = 3.5;

        /// <summary>
        /// Drag state is set by TryBeginInteraction for drag tools and cleared by FinishDrawing or
        /// Clear. The preview element sits on the canvas but joins the lists only when
        /// FinishDrawing accepts it.
        /// </summary>
        private bool _isDrawing;
        private AnnotationPoint _drawStart;
        private List<AnnotationPoint> _freehandPoints;
        private UIElement _previewElement;

        /// <summary>
        /// The text box being typed in, and the clamped top-left where its text will be placed. The
        /// box is non-null exactly while IsEditingText is true.
        /// </summary>
        private TextBox _activeTextBox;
        private AnnotationPoint _activeTextPos;

        /// <summary>
        /// Pointer positions are made canvas-local by subtracting this origin. Mosaic crops are
        /// mapped back to source pixels by multiplying by the scale factors.
        /// </summary>
        private double _selectionX;
        private double _selectionY;
        private double _scaleX = 1.0;
        private double _scaleY = 1.0;

        public bool HasAnnotations => _annotations.Count > 0;
        public bool IsDrawing => _isDrawing;
        public bool IsEditingText => _activeTextBox != null;

        /// <summary>当前已标注项的快照（钉贴路径用来构建标注副本）。</summary>
        public IReadOnlyList<ScreenshotAnnotation> SnapshotAnnotations() => _annotations.ToArray();

        /// <summary>
        /// Overload that takes the pixel buffer, size and stride straight from the captured
        /// desktop.
        /// </summary>
        public ScreenshotAnnotationCanvasController(
            Canvas annotationCanvas,
            Win32ScreenCapture.CapturedDesktop desktop,
            Action onAnnotationsChanged)
            : this(annotationCanvas, desktop.Pixels, desktop.PixelWidth, desktop.PixelHeight, desktop.Stride,
                   onAnnotationsChanged)
        {
        }

        public ScreenshotAnnotationCanvasController(
            Canvas annotationCanvas,
            byte[] sourcePixels,
            int sourcePixelWidth,
            int sourcePixelHeight,
            int sourceStride,
            Action onAnnotationsChanged)
        {
            _canvas = annotationCanvas;
            // The array is kept by reference, not copied, so mosaics built later read whatever it
            // holds at that time.
            _sourcePixels = sourcePixels;
            _sourcePixelWidth = sourcePixelWidth;
            _sourcePixelHeight = sourcePixelHeight;
            _sourceStride = sourceStride;
            _onAnnotationsChanged = onAnnotationsChanged;
        }

        /// <summary>选区确认/定稿后把标注画布定位到选区外接矩形上（覆盖层坐标）。</summary>
        public void UpdateSelectionFrame(double selX, double selY, double selW, double selH, double scaleX, double scaleY)
        {
            _selectionX = selX;
            _selectionY = selY;
            // Non-positive factors fall back to 1.0. A factor of 0 would otherwise map every
            // mosaic crop to a single source pixel at the origin.
            _scaleX = scaleX > 0 ? scaleX : 1.0;
            _scaleY = scaleY > 0 ? scaleY : 1.0;

            Canvas.SetLeft(_canvas, selX);
            Canvas.SetTop(_canvas, selY);
            _canvas.Width = Math.Max(0, selW);
            _canvas.Height = Math.Max(0, selH);
            // A selection under 1 unit on either side hides the canvas. For example, 0.5 × 200
            // collapses it even though its size is still set.
            _canvas.Visibility = selW >= 1 && selH >= 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>贴图交接：在画布上恢复已有标注的可视元素（不改写标注内容）。</summary>
        public void LoadAnnotations(IReadOnlyList<ScreenshotAnnotation> existing)
        {
            // Clear runs first, so loading replaces the current items rather than appending. Items
            // whose builder returns null are dropped, which keeps both lists index-aligned: blank
            // text, freehand with no points, and mosaics under 2 units or without source pixels.
            Clear();
            foreach (var ann in existing)
            {
                // Mosaic items are resampled with the current selection origin and scale, so
                // UpdateSelectionFrame must run before this for them to pick the right source
                // region.
                var visual = BuildVisualForAnnotation(ann);
                if (visual != null)
                {
                    _canvas.Children.Add(visual);
                    _annotations.Add(ann);
                    _visuals.Add(visual);
                }
            }
        }

        /// <summary>下一个步骤编号（已有最大步骤号 + 1）。</summary>
        public int GetNextStepNumber()
        {
            // Only StepNumber items are scanned, and gaps are not refilled. Steps 1 and 3 yield 4,
            // and no steps yield 1. Undoing the highest step lets its number be used again.
            int max = 0;
            for (int i = 0; i < _annotations.Count; i++)
            {
                if (_annotations[i].Tool == AnnotationTool.StepNumber && _annotations[i].StepNumber > max)
                    max = _annotations[i].StepNumber;
            }
            return max + 1;
        }

        /// <summary>开始一次标注交互（鼠标按下、落点在选区内）；返回是否接管交互。</summary>
        public bool TryBeginInteraction(Point overlayPt)
        {
            if (ActiveTool == AnnotationTool.None)
                return false;

            // A false return leaves the click to the caller. This happens with no tool, or with a
            // point outside the canvas. The bounds are inclusive, so a click exactly on the right
            // edge still counts.
            double localX = overlayPt.X - _selectionX;
            double localY = overlayPt.Y - _selectionY;
            if (localX < 0 || localY < 0 || localX > _canvas.Width || localY > _canvas.Height)
                return false;

            // 正在编辑文字时，下一次点击先提交当前文字
            if (_activeTextBox != null)
            {
                // With the Text tool, a click while editing only closes the current box, and a
                // second click is needed to open a new one. With any other tool, the same click
                // commits the text and then starts that tool.
                CommitPendingText();
                if (ActiveTool == AnnotationTool.Text)
                    return true;
            }

            if (ActiveTool == AnnotationTool.Text)
            {
                BeginInlineTextInput(localX, localY);
                return true;
            }

            if (ActiveTool == AnnotationTool.StepNumber)
            {
                // Step badges are committed on the click itself, with start and end at the same
                // point, so they never enter the drag state.
                int step = GetNextStepNumber();
                var point = new AnnotationPoint(localX, localY);
                var ann = new ScreenshotAnnotation(
                    AnnotationTool.StepNumber, ActiveArgbColor, ActiveStrokeWidth,
                    point, point, null, null, step);
                var visual = BuildStepNumberVisual(ann);
                _canvas.Children.Add(visual);
                _annotations.Add(ann);
                _visuals.Add(visual);
                _onAnnotationsChanged();
                return true;
            }

            // The remaining tools are drags. If ActiveTool matches none of the branches below, the
            // flag is set with no preview, and FinishDrawing then just clears it and returns.
            _isDrawing = true;
            _drawStart = new AnnotationPoint(localX, localY);

            if (ActiveTool == AnnotationTool.Freehand)
            {
                _freehandPoints = new List<AnnotationPoint> { _drawStart };
                var polyline = new Polyline
                {
                    Stroke = CreateBrush(ActiveArgbColor),
                    StrokeThickness = ActiveStrokeWidth,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    IsHitTestVisible = false
                };
                polyline.Points.Add(new Point(localX, localY));
                _previewElement = polyline;
                _canvas.Children.Add(polyline);
            }
            else if (ActiveTool == AnnotationTool.Rectangle)
            {
                var rect = new Rectangle
                {
                    Stroke = CreateBrush(ActiveArgbColor),
                    StrokeThickness = ActiveStrokeWidth,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = Brushes.Transparent,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, localX);
                Canvas.SetTop(rect, localY);
                _previewElement = rect;
                _canvas.Children.Add(rect);
            }
            else if (ActiveTool == AnnotationTool.Ellipse)
            {
                var ellipse = new Ellipse
                {
                    Stroke = CreateBrush(ActiveArgbColor),
                    StrokeThickness = ActiveStrokeWidth,
                    Fill = Brushes.Transparent,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(ellipse, localX);
                Canvas.SetTop(ellipse, localY);
                _previewElement = ellipse;
                _canvas.Children.Add(ellipse);
            }
            else if (ActiveTool == AnnotationTool.Arrow)
            {
                // The arrow starts with no geometry; the first UpdateDrawing call supplies it.
                var arrowPath = new Path
                {
                    Fill = CreateBrush(ActiveArgbColor),
                    IsHitTestVisible = false
                };
                _previewElement = arrowPath;
                _canvas.Children.Add(arrowPath);
            }
            else if (ActiveTool == AnnotationTool.Mosaic)
            {
                // 马赛克：纯几何虚线框预览，绝不取样截图像素。
                var pendingRect = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(115, 29, 29, 31)),
                    Stroke = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                    StrokeThickness = 1.0,
                    StrokeDashArray = new DoubleCollection { 3, 2 },
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(pendingRect, localX);
                Canvas.SetTop(pendingRect, localY);
                _previewElement = pendingRect;
                _canvas.Children.Add(pendingRect);
            }

            return true;
        }

        /// <summary>鼠标移动刷新实时预览。</summary>
        public void UpdateDrawing(Point overlayPt)
        {
            if (!_isDrawing || _previewElement == null)
                return;

            // Points are clamped rather than rejected, so dragging to x = -30 pins the shape's
            // edge at 0.
            double localX = Math.Clamp(overlayPt.X - _selectionX, 0, _canvas.Width);
            double localY = Math.Clamp(overlayPt.Y - _selectionY, 0, _canvas.Height);

            switch (ActiveTool)
            {
                case AnnotationTool.Freehand:
                    if (_previewElement is Polyline poly && _freehandPoints != null)
                    {
                        var lastPt = _freehandPoints[_freehandPoints.Count - 1];
                        double dx = localX - lastPt.X;
                        double dy = localY - lastPt.Y;
                        // A point is kept only once the pointer is at least 2 units from the last
                        // kept point (squared distance ≥ 4). A move of (1, 1) gives 2 and is
                        // skipped; a move of (2, 0) gives 4 and is kept.
                        if (dx * dx + dy * dy >= 4.0)
                        {
                            _freehandPoints.Add(new AnnotationPoint(localX, localY));
                            poly.Points.Add(new Point(localX, localY));
                        }
                    }
                    break;

                case AnnotationTool.Rectangle:
                    if (_previewElement is Rectangle pendingRect)
                    {
                        // PositionShapeBounds normalises the corners, so dragging up or left still
                        // gives a positive size.
                        PositionShapeBounds(pendingRect, _drawStart.X, _drawStart.Y, localX, localY);
                    }
                    break;

                case AnnotationTool.Ellipse:
                    if (_previewElement is Ellipse pendingEllipse)
                    {
                        PositionShapeBounds(pendingEllipse, _drawStart.X, _drawStart.Y, localX, localY);
                    }
                    break;

                case AnnotationTool.Mosaic:
                    if (_previewElement is Rectangle marqueeRect)
                    {
                        PositionShapeBounds(marqueeRect, _drawStart.X, _drawStart.Y, localX, localY);
                    }
                    break;

                case AnnotationTool.Arrow:
                    if (_previewElement is Path arrowP)
                    {
                        // The whole arrow outline is rebuilt on every move, because its head size
                        // depends on the current length.
                        arrowP.Data = BuildArrowGeometry(_drawStart.X, _drawStart.Y, localX, localY,
                                                         ActiveStrokeWidth);
                    }
                    break;
            }
        }

        /// <summary>鼠标抬起落定一次标注（由确认层协调器判定是否在选区内后调用）。</summary>
        public void FinishDrawing(Point overlayPt)
        {
            if (!_isDrawing)
                return;

            // The flag is cleared first, so a second FinishDrawing for the same drag returns at
            // the check above.
            _isDrawing = false;
            double localX = Math.Clamp(overlayPt.X - _selectionX, 0, _canvas.Width);
            double localY = Math.Clamp(overlayPt.Y - _selectionY, 0, _canvas.Height);
            var end = new AnnotationPoint(localX, localY);

            // The field is cleared before branching, so every exit below either removes the
            // element from the canvas or adopts it as the committed visual.
            var pendingEl = _previewElement;
            _previewElement = null;
            if (pendingEl == null)
                return;

            ScreenshotAnnotation finalAnn;
            if (ActiveTool == AnnotationTool.Freehand)
            {
                // The polyline built during the moves becomes the visual. The release point is
                // stored as End but is not appended to the point list.
                var pts = _freehandPoints ?? new List<AnnotationPoint> { _drawStart };
                _freehandPoints = null;

                // A click with no qualifying movement leaves only the start point, so the stroke
                // is discarded.
                if (pts.Count < 2)
                {
                    _canvas.Children.Remove(pendingEl);
                    return;
                }
                var freehandAnn = new ScreenshotAnnotation(
                    AnnotationTool.Freehand, ActiveArgbColor, ActiveStrokeWidth,
                    _drawStart, end, pts.ToArray(), null, 0);
                _annotations.Add(freehandAnn);
                _visuals.Add(pendingEl);
                _onAnnotationsChanged();
                return;
            }

            // 基础形状：拖拽长度太小则取消
            double dx = end.X - _drawStart.X;
            double dy = end.Y - _drawStart.Y;
            // Drags shorter than 4 units are discarded. For example, (3, 2) gives 9 + 4 = 13 < 16,
            // so the preview is removed. Freehand strokes skip this test.
            if (dx * dx + dy * dy < 16.0)
            {
                _canvas.Children.Remove(pendingEl);
                return;
            }

            if (ActiveTool == AnnotationTool.Mosaic)
            {
                // 定稿时才采样一次源截图像素，生成最终马赛克图像
                _canvas.Children.Remove(pendingEl);
                var marqueeAnn = new ScreenshotAnnotation(
                    AnnotationTool.Mosaic, ActiveArgbColor, ActiveStrokeWidth,
                    _drawStart, end, null, null, 0);

                var finalMosaic = BuildLiveMosaicVisual(marqueeAnn);
                if (finalMosaic == null)
                    return;
                _canvas.Children.Add(finalMosaic);
                _annotations.Add(marqueeAnn);
                _visuals.Add(finalMosaic);
                _onAnnotationsChanged();
                return;
            }

            // For rectangle, ellipse and arrow, the preview becomes the committed visual as it
            // stands. It keeps the shape from the last UpdateDrawing call, while the record stores
            // the clamped release point.
            finalAnn = new ScreenshotAnnotation(ActiveTool, ActiveArgbColor, ActiveStrokeWidth,
                                                _drawStart, end, null, null, 0);
            _annotations.Add(finalAnn);
            _visuals.Add(pendingEl);
            _onAnnotationsChanged();
        }

        /// <summary>把当前正在编辑的文字框提交为 Text 标注（点击落定/切换工具/出选区时触发）。</summary>
        public void CommitPendingText()
        {
            if (_activeTextBox == null)
                return;

            var tb = _activeTextBox;
            // The field is cleared before the box is removed, so any re-entrant call, such as from
            // the focus-lost handler attached in BeginInlineTextInput, returns at the null check.
            _activeTextBox = null;
            string text = tb.Text.Trim();
            _canvas.Children.Remove(tb);

            // Empty or whitespace-only input is dropped without notifying.
            if (string.IsNullOrWhiteSpace(text))
                return;

            // Colour and width are read when the text is committed, not when the box opened. The
            // clamped top-left serves as both start and end.
            var ann = new ScreenshotAnnotation(AnnotationTool.Text, ActiveArgbColor, ActiveStrokeWidth,
                                               _activeTextPos, _activeTextPos, null, text, 0);
            var visual = BuildTextVisual(ann);
            _canvas.Children.Add(visual);
            _annotations.Add(ann);
            _visuals.Add(visual);
            _onAnnotationsChanged();
        }

        public void CancelPendingText()
        {
            // Discards the typed text without raising the change callback.
            if (_activeTextBox == null)
                return;
            _canvas.Children.Remove(_activeTextBox);
            _activeTextBox = null;
        }

        /// <summary>撤回最近一次操作：优先撤回正在输入的文字，否则撤回最后一个标注项。</summary>
        public bool Undo()
        {
            if (_activeTextBox != null)
            {
                CancelPendingText();
                return true;
            }

            if (_annotations.Count == 0)
                return false;

            int last = _annotations.Count - 1;
            _annotations.RemoveAt(last);
            // Removes the element at the same index as the removed record, using the parallel-list
            // rule.
            if (last < _visuals.Count)
            {
                _canvas.Children.Remove(_visuals[last]);
                _visuals.RemoveAt(last);
            }
            _onAnnotationsChanged();
            return true;
        }

        /// <summary>清空全部标注（切换选区 / 退出框选 / 钉贴会话重建时调用）。</summary>
        public void Clear()
        {
            // Drops pending text and any preview, resets the drag state, then empties both lists
            // and the canvas. No change callback is raised.
            CancelPendingText();
            if (_previewElement != null)
            {
                _canvas.Children.Remove(_previewElement);
                _previewElement = null;
            }
            _isDrawing = false;
            _freehandPoints = null;
            _annotations.Clear();
            _visuals.Clear();
            _canvas.Children.Clear();
        }

        // ====================================================================
        // 标注项 <-> 可视元素
        // ====================================================================

        private UIElement BuildVisualForAnnotation(ScreenshotAnnotation ann)
        {
            switch (ann.Tool)
            {
                // The when guards send Text without content, and Freehand without points, to the
                // null return at the end.
                case AnnotationTool.Text when !string.IsNullOrWhiteSpace(ann.Text):
                    return BuildTextVisual(ann);
                case AnnotationTool.StepNumber:
                    return BuildStepNumberVisual(ann);
                case AnnotationTool.Freehand when ann.Points != null && ann.Points.Count > 0:
                {
                    var polyline = new Polyline
                    {
                        Stroke = CreateBrush(ann.ArgbColor),
                        StrokeThickness = ann.StrokeWidth,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        IsHitTestVisible = false
                    };
                    foreach (var pt in ann.Points)
                        polyline.Points.Add(new Point(pt.X, pt.Y));
                    return polyline;
                }
                case AnnotationTool.Rectangle:
                {
                    var rect = new Rectangle
                    {
                        Stroke = CreateBrush(ann.ArgbColor),
                        StrokeThickness = ann.StrokeWidth,
                        StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent,
                        IsHitTestVisible = false
                    };
                    PositionShapeBounds(rect, ann.Start.X, ann.Start.Y, ann.End.X, ann.End.Y);
                    return rect;
                }
                case AnnotationTool.Ellipse:
                {
                    var ellipse = new Ellipse
                    {
                        Stroke = CreateBrush(ann.ArgbColor),
                        StrokeThickness = ann.StrokeWidth,
                        Fill = Brushes.Transparent,
                        IsHitTestVisible = false
                    };
                    PositionShapeBounds(ellipse, ann.Start.X, ann.Start.Y, ann.End.X, ann.End.Y);
                    return ellipse;
                }
                case AnnotationTool.Arrow:
                {
                    return new Path
                    {
                        Fill = CreateBrush(ann.ArgbColor),
                        Data = BuildArrowGeometry(ann.Start.X, ann.Start.Y, ann.End.X, ann.End.Y, ann.StrokeWidth),
                        IsHitTestVisible = false
                    };
                }
                case AnnotationTool.Mosaic:
                    // May return null; see the size and pixel checks in BuildLiveMosaicVisual.
                    return BuildLiveMosaicVisual(ann);
            }
            return null;
        }

        private static UIElement BuildTextVisual(ScreenshotAnnotation ann)
        {
            // Same formula as BeginInlineTextInput, so committed text matches the editing box. A
            // width of 3.5 gives 12 + 8.75 = 20.75, and any width up to 0.8 floors at 14.
            double fontSize = Math.Max(14, 12 + ann.StrokeWidth * 2.5);
            var tb = new TextBlock
            {
                Text = ann.Text,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = CreateBrush(ann.ArgbColor),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(tb, ann.Start.X);
            Canvas.SetTop(tb, ann.Start.Y);
            return tb;
        }

        private static UIElement BuildStepNumberVisual(ScreenshotAnnotation ann)
        {
            // Numbers below 1 are shown as 1. The diameter comes from the renderer's helper, so
            // the on-screen badge matches the size the renderer uses.
            int n = Math.Max(1, ann.StepNumber);
            double diameter = ScreenshotAnnotationRenderer.GetStepBadgeDiameterDip(ann.StrokeWidth);
            string label = n.ToString(CultureInfo.InvariantCulture);

            var grid = new Grid
            {
                Width = diameter,
                Height = diameter,
                IsHitTestVisible = false               // 点击穿透到下层
            };
            grid.Children.Add(new Ellipse
            {
                Fill = CreateBrush(ann.ArgbColor),
                Stroke = Brushes.White,
                StrokeThickness = 1.8
            });
            grid.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = Math.Max(10, diameter * (label.Length >= 2 ? 0.48 : 0.56)),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Offsetting by half the diameter centres the badge on the click point.
            Canvas.SetLeft(grid, ann.Start.X - diameter * 0.5);
            Canvas.SetTop(grid, ann.Start.Y - diameter * 0.5);
            return grid;
        }

        // ====================================================================
        // 行内文字输入
        // ====================================================================

        private void BeginInlineTextInput(double localX, double localY)
        {
            double fontSize = Math.Max(14, 12 + ActiveStrokeWidth * 2.5);
            // X is kept within [2, width − 110], and Y is centred on the click. With width 300,
            // font 20.75 and a click at (280, 5): X → 190, Y → 2. Math.Max(2, …) keeps each upper
            // bound from falling below 2 on a tiny canvas, because Math.Clamp throws when min >
            // max.
            double clampedX = Math.Clamp(localX, 2, Math.Max(2, _canvas.Width - 110));
            double clampedY = Math.Clamp(localY - fontSize * 0.5, 2, Math.Max(2, _canvas.Height - fontSize - 10));
            _activeTextPos = new AnnotationPoint(clampedX, clampedY);

            var tb = new TextBox
            {
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = CreateBrush(ActiveArgbColor),
                CaretBrush = CreateBrush(ActiveArgbColor),
                Background = new SolidColorBrush(Color.FromArgb(170, 29, 29, 31)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 1, 4, 1),
                MinWidth = 96,   // 默认框宽过窄会导致一个字一行垂直长条，设定合适的最小宽度
                MaxWidth = Math.Max(120, _canvas.Width - clampedX - 4),
                AcceptsReturn = false,
                ToolTip = AppLocalization.T("Str_ShotTextHint")
            };
            // Enter and Escape are caught before the box handles them. Losing keyboard focus
            // commits, the same as Enter.
            tb.PreviewKeyDown += OnInlineTextKeyDown;
            tb.LostKeyboardFocus += (_, _) => CommitPendingText();

            Canvas.SetLeft(tb, clampedX);
            Canvas.SetTop(tb, clampedY);

            _activeTextBox = tb;
            _canvas.Children.Add(tb);
            // Focused right away so typing goes into the box without another click.
            tb.Focus();
        }

        private void OnInlineTextKeyDown(object sender, KeyEventArgs e)
        {
            // Return commits and Escape discards. Both are marked handled so the key goes no
            // further.
            if (e.Key == Key.Return)
            {
                CommitPendingText();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelPendingText();
                e.Handled = true;
            }
        }

        // ====================================================================
        // 几何构建
        // ====================================================================

        /// <summary>马赛克涂层：拷贝源截图中对应区域的像素，交由渲染器打码后以图像呈现。</summary>
        private System.Windows.Controls.Image BuildLiveMosaicVisual(ScreenshotAnnotation ann)
        {
            // Normalises the drag into a top-left corner and a size in canvas units. Under 2 units
            // on either side, or an empty buffer, yields no visual.
            double localX = Math.Min(ann.Start.X, ann.End.X);
            double localY = Math.Min(ann.Start.Y, ann.End.Y);
            double localW = Math.Abs(ann.End.X - ann.Start.X);
            double localH = Math.Abs(ann.End.Y - ann.Start.Y);

            if (localW < 2 || localH < 2 || _sourcePixels.Length == 0)
                return null;

            // Canvas-local point plus selection origin, times scale, gives source pixels. With
            // origin (100, 50), local (10, 20) and scale 1.5: srcX = round(165) = 165 and srcY =
            // round(105) = 105.
            int srcX = Math.Clamp((int)Math.Round((_selectionX + localX) * _scaleX), 0,
                                         Math.Max(0, _sourcePixelWidth - 1));
            int srcY = Math.Clamp((int)Math.Round((_selectionY + localY) * _scaleY), 0,
                                         Math.Max(0, _sourcePixelHeight - 1));
            // Width and height are clamped to what remains from the start pixel, so the crop stops
            // at the buffer's edge. At srcX 1900 in a 1920-wide buffer, a requested 60 becomes 20.
            int srcW = Math.Clamp((int)Math.Round(localW * _scaleX), 1, _sourcePixelWidth - srcX);
            int srcH = Math.Clamp((int)Math.Round(localH * _scaleY), 1, _sourcePixelHeight - srcY);

            int mosaicStride = srcW * 4;
            byte[] mosaicBgra = new byte[mosaicStride * srcH];
            for (int row = 0; row < srcH; row++)
            {
                // Each source row starts at row × stride plus 4 bytes per pixel (srcX << 2). It is
                // copied into a tightly packed buffer whose stride is srcW × 4.
                int srcRowOffset = (srcY + row) * _sourceStride + (srcX << 2);
                System.Buffer.BlockCopy(_sourcePixels, srcRowOffset, mosaicBgra, row * mosaicStride, mosaicStride);
            }

            // The with-copy moves the region to the crop's origin (0, 0)–(localW, localH), still
            // in canvas units, and the scale factors are passed alongside. The stored annotation
            // keeps its original coordinates.
            var tempAnn = ann with
            {
                Start = new AnnotationPoint(0, 0),
                End = new AnnotationPoint(localW, localH)
            };
            ScreenshotAnnotationRenderer.RenderOntoBgra(
                mosaicBgra, srcW, srcH, mosaicStride, new[] { tempAnn },
                _scaleX, _scaleY);

            // The 96-DPI bitmap is displayed at localW × localH with Stretch.Fill.
            // Nearest-neighbour scaling keeps the blocks hard-edged instead of blurring them.
            var bmp = BitmapSource.Create(srcW, srcH, 96, 96, PixelFormats.Bgr32, null, mosaicBgra, mosaicStride);
            bmp.Freeze();

            var img = new System.Windows.Controls.Image
            {
                Source = bmp,
                Width = localW,
                Height = localH,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(img, localX);
            Canvas.SetTop(img, localY);
            return img;
        }

        private static void PositionShapeBounds(FrameworkElement el, double x1, double y1, double x2, double y2)
        {
            // Drags in any direction give a positive size. For example, (50, 40) → (20, 10) gives
            // left 20, top 10, size 30 × 30.
            Canvas.SetLeft(el, Math.Min(x1, x2));
            Canvas.SetTop(el, Math.Min(y1, y2));
            el.Width = Math.Abs(x2 - x1);
            el.Height = Math.Abs(y2 - y1);
        }

        /// <summary>箭头实心闭合图形：箭身 + 宽大三角箭头，与渲染器一致。</summary>
        internal static Geometry BuildArrowGeometry(double x1, double y1, double x2, double y2, double stroke)
        {
            double diffX = x2 - x1;
            double diffY = y2 - y1;
            // Arrows shorter than 2 units draw nothing. A unit direction and its perpendicular are
            // used to offset the outline's points.
            double len = Math.Sqrt(diffX * diffX + diffY * diffY);
            if (len < 2)
                return Geometry.Empty;

            double ux = diffX / len;
            double uy = diffY / len;
            double px = -uy;
            double py = ux;

            // The head is stroke × 4.4, at least 12 and at most 55% of the length (but never below
            // 12). Stroke 3.5 and length 100 give 15.4, half-head 7.39 and half-body 1.75, with
            // the shaft ending 11.09 before the tip.
            double headLength = Math.Clamp(stroke * 4.4, 12, Math.Max(12, len * 0.55));
            double halfHead = headLength * 0.48;
            double halfBody = stroke * 0.5;
            double baseX = x2 - ux * (headLength * 0.72);
            double baseY = y2 - uy * (headLength * 0.72);

            // The closed, filled outline has seven points. It runs from the start along one shaft
            // edge, out to one barb, to the tip, to the other barb, and back along the other shaft
            // edge.
            var figure = new PathFigure { StartPoint = new Point(x1 + px * halfBody, y1 + py * halfBody), IsClosed = true, IsFilled = true };
            figure.Segments.Add(new LineSegment(new Point(baseX + px * halfBody, baseY + py * halfBody), isStroked: true));
            figure.Segments.Add(new LineSegment(new Point(x2 - ux * headLength + px * halfHead, y2 - uy * headLength + py * halfHead), isStroked: true));
            figure.Segments.Add(new LineSegment(new Point(x2, y2), isStroked: true));
            figure.Segments.Add(new LineSegment(new Point(x2 - ux * headLength - px * halfHead, y2 - uy * headLength - py * halfHead), isStroked: true));
            figure.Segments.Add(new LineSegment(new Point(baseX - px * halfBody, baseY - py * halfBody), isStroked: true));
            figure.Segments.Add(new LineSegment(new Point(x1 - px * halfBody, y1 - py * halfBody), isStroked: true));
            var geo = new PathGeometry(new[] { figure });
            geo.Freeze();
            return geo;
        }

        internal static SolidColorBrush CreateBrush(uint argb)
        {
            // Unpacks 0xAARRGGBB. For example, 0x80FF0000 gives a = 128, r = 255, g = 0, b = 0.
            byte a = (byte)((argb >> 24) & 0xFF);
            byte r = (byte)((argb >> 16) & 0xFF);
            byte g = (byte)((argb >> 8) & 0xFF);
            byte b = (byte)(argb & 0xFF);
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            // Frozen so the same brush can be shared by every element that uses it, which is how
            // the preview and committed shapes use it.
            brush.Freeze();
            return brush;
        }
    }
}
