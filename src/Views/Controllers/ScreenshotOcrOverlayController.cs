using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CynoTra.Models;
using CynoTra.Services;

namespace CynoTra.Views.Controllers
{
    /// <summary>
    /// The OCR layer over a screenshot region, shared by the overlay and the editor. It shows the
    /// loading, empty or error text, or one selectable chip per BigBangTokenizer token laid over
    /// the recognized words; a click toggles a chip and a drag carries that choice across chips.
    /// All sizes are in the region's DIP.
    /// </summary>
    public sealed class ScreenshotOcrOverlayController
    {
        private static readonly Brush HostBackground = ScreenshotAnnotationCanvasController.CreateBrush(0x66000000);
        private static readonly Brush ChipFill = ScreenshotAnnotationCanvasController.CreateBrush(0x26FFFFFF);
        private static readonly Brush ChipBorder = ScreenshotAnnotationCanvasController.CreateBrush(0xB3FFFFFF);
        private static readonly Brush SelectedChipFill = ScreenshotAnnotationCanvasController.CreateBrush(0x803B82F6);
        private static readonly Brush SelectedChipBorder = ScreenshotAnnotationCanvasController.CreateBrush(0xFF3B82F6);
        private static readonly Brush StatusBackground = ScreenshotAnnotationCanvasController.CreateBrush(0xCC1D1D1F);

        private readonly Grid _host;
        private readonly Canvas _chipLayer = new Canvas();
        private readonly List<Chip> _chips = new List<Chip>();
        private OcrRecognitionResult? _result;
        private bool _isDragging;
        /// <summary>What a drag does to the chips it crosses: the opposite of the pressed chip's state.</summary>
        private bool _dragSelects;

        /// <summary>Raised when chips are selected or cleared, by the mouse, SelectAll or ClearSelection.</summary>
        public event EventHandler? SelectionChanged;

        /// <summary>True from ShowLoading to Hide; callers drop late results when it is false.</summary>
        public bool IsActive { get; private set; }

        /// <summary>Character mode splits CJK words into single characters; otherwise smart phrases.</summary>
        public bool IsCharSplitMode { get; private set; }

        public bool HasRecognizedText => _result != null && _result.Lines.Count > 0;

        public int SelectedCount
        {
            get
            {
                int count = 0;
                foreach (var chip in _chips)
                {
                    if (chip.IsSelected) count++;
                }
                return count;
            }
        }

        /// <summary>The selected tokens in reading order, joined by the tokenizer's spacing rule.</summary>
        public string SelectedText
        {
            get
            {
                var selected = new List<BigBangToken>();
                foreach (var chip in _chips)
                {
                    if (chip.IsSelected) selected.Add(chip.Token);
                }
                return BigBangTokenizer.JoinSelectedTokens(selected);
            }
        }

        public string AllText => _result == null ? string.Empty : BigBangTokenizer.JoinAllLines(_result.Lines);

        public ScreenshotOcrOverlayController(Grid host)
        {
            _host = host;
            _host.MouseLeftButtonDown += OnMouseLeftButtonDown;
            _host.MouseMove += OnMouseMove;
            _host.MouseLeftButtonUp += OnMouseLeftButtonUp;
            _host.LostMouseCapture += (_, _) => _isDragging = false;
        }

        /// <summary>Places the host over the selection (overlay DIP).</summary>
        public void UpdateFrame(double x, double y, double width, double height)
        {
            Canvas.SetLeft(_host, x);
            Canvas.SetTop(_host, y);
            _host.Width = Math.Max(0, width);
            _host.Height = Math.Max(0, height);
        }

        /// <summary>
        /// Shows the layer with the recognizing text and drops any earlier result. The background
        /// keeps clicks inside the layer while it is shown.
        /// </summary>
        public void ShowLoading()
        {
            ResetContent();
            _host.Background = HostBackground;
            _host.Visibility = Visibility.Visible;
            IsActive = true;
            ShowStatus(AppLocalization.T("Str_ShotOcrRecognizing"));
        }

        /// <summary>
        /// Shows the error text when OCR is unavailable, the empty text when nothing was read,
        /// otherwise the chips, clamped to width x height.
        /// </summary>
        public void DisplayResult(OcrRecognitionResult result, double width, double height)
        {
            ResetContent();
            _result = result;
            if (!result.IsAvailable)
            {
                ShowStatus(AppLocalization.T(result.ErrorKey ?? "Str_ShotOcrUnavailable"));
                return;
            }
            LayoutChips(width, height);
        }

        /// <summary>Switches word and character mode and lays the chips out again, unselected.</summary>
        public void ToggleSplitMode(double width, double height)
        {
            IsCharSplitMode = !IsCharSplitMode;
            if (_result == null || !_result.IsAvailable)
            {
                return;
            }
            _host.Children.Clear();
            _chipLayer.Children.Clear();
            _chips.Clear();
            LayoutChips(width, height);
        }

        public void SelectAll() => SetAllSelected(true);

        public void ClearSelection() => SetAllSelected(false);

        /// <summary>
        /// Clears the layer and collapses it with no background, so it no longer takes clicks
        /// meant for the annotation canvas below it.
        /// </summary>
        public void Hide()
        {
            ResetContent();
            _host.Background = null;
            _host.Visibility = Visibility.Collapsed;
            IsActive = false;
        }

        private void ResetContent()
        {
            if (_isDragging)
            {
                _host.ReleaseMouseCapture();
                _isDragging = false;
            }
            _host.Children.Clear();
            _chipLayer.Children.Clear();
            _chips.Clear();
            _result = null;
        }

        private void LayoutChips(double width, double height)
        {
            var tokens = BigBangTokenizer.Tokenize(_result!.Lines, IsCharSplitMode);
            if (tokens.Count == 0)
            {
                ShowStatus(AppLocalization.T("Str_ShotOcrEmpty"));
                return;
            }

            _host.Children.Add(_chipLayer);
            foreach (var token in tokens)
            {
                double left = Math.Clamp(token.Bounds.X, 0, Math.Max(0, width));
                double top = Math.Clamp(token.Bounds.Y, 0, Math.Max(0, height));
                double right = Math.Clamp(token.Bounds.X + token.Bounds.Width, left, Math.Max(left, width));
                double bottom = Math.Clamp(token.Bounds.Y + token.Bounds.Height, top, Math.Max(top, height));
                var visual = new Border
                {
                    Width = right - left,
                    Height = bottom - top,
                    CornerRadius = new CornerRadius(3),
                    BorderThickness = new Thickness(1),
                    Background = ChipFill,
                    BorderBrush = ChipBorder,
                    Cursor = Cursors.Hand,
                    ToolTip = token.Text
                };
                Canvas.SetLeft(visual, left);
                Canvas.SetTop(visual, top);
                _chipLayer.Children.Add(visual);
                _chips.Add(new Chip(token, new Rect(left, top, right - left, bottom - top), visual));
            }
        }

        private void ShowStatus(string text)
        {
            _host.Children.Add(new Border
            {
                Background = StatusBackground,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 6, 12, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap }
            });
        }

        private void SetAllSelected(bool selected)
        {
            foreach (var chip in _chips)
            {
                SetSelected(chip, selected);
            }
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private static void SetSelected(Chip chip, bool selected)
        {
            chip.IsSelected = selected;
            chip.Visual.Background = selected ? SelectedChipFill : ChipFill;
            chip.Visual.BorderBrush = selected ? SelectedChipBorder : ChipBorder;
        }

        private Chip? HitChip(Point point)
        {
            for (int i = _chips.Count - 1; i >= 0; i--)
            {
                if (_chips[i].Bounds.Contains(point)) return _chips[i];
            }
            return null;
        }

        /// <summary>A press over the layer starts a drag; a press between chips selects what it crosses.</summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsActive) return;
            e.Handled = true;
            var chip = HitChip(e.GetPosition(_host));
            _dragSelects = chip == null || !chip.IsSelected;
            _isDragging = _host.CaptureMouse();
            if (chip != null) ApplyDrag(chip);
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;
            var chip = HitChip(e.GetPosition(_host));
            if (chip != null) ApplyDrag(chip);
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            _isDragging = false;
            _host.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void ApplyDrag(Chip chip)
        {
            if (chip.IsSelected == _dragSelects) return;
            SetSelected(chip, _dragSelects);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private sealed class Chip
        {
            public Chip(BigBangToken token, Rect bounds, Border visual)
            {
                Token = token;
                Bounds = bounds;
                Visual = visual;
            }

            public BigBangToken Token { get; }
            public Rect Bounds { get; }
            public Border Visual { get; }
            public bool IsSelected { get; set; }
        }
    }
}
