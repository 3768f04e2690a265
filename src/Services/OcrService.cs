using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CynoTra.Infrastructure;
using CynoTra.Models;
using CynoTra.Native;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace CynoTra.Services;

/// <summary>
/// Stored as an origin plus width and height, not as two corner points.
/// </summary>
public readonly record struct OcrRect(double X, double Y, double Width, double Height);

public sealed record OcrWordBox(string Text, OcrRect Bounds);

/// <summary>
/// Text recognition with Windows.Media.Ocr in the user profile's languages. Boxes come back in the
/// caller's DIP, relative to the buffer: pixels divided by scaleX/scaleY.
/// </summary>
public static class WindowsOcrService
{
    private const string UnavailableKey = "Str_ShotOcrUnavailable";

    /// <summary>
    /// Never throws: no engine or any failure gives IsAvailable = false with the
    /// Str_ShotOcrUnavailable key. Nothing recognized is no error, just no lines. An image over
    /// OcrEngine.MaxImageDimension is scaled down first and its boxes scaled back up.
    /// </summary>
    public static async Task<OcrRecognitionResult> RecognizeBgraAsync(byte[] bgra, int width, int height, int stride, double scaleX, double scaleY)
    {
        try
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null)
            {
                return new OcrRecognitionResult(false, UnavailableKey, Array.Empty<OcrLineBox>());
            }
            if (width <= 0 || height <= 0)
            {
                return new OcrRecognitionResult(true, null, Array.Empty<OcrLineBox>());
            }

            // Boxes come in bitmap pixels: back to source pixels, then to DIP.
            byte[] packed = FitForEngine(bgra, width, height, stride, (int)OcrEngine.MaxImageDimension, out int bitmapWidth, out int bitmapHeight);
            double toDipX = (double)width / bitmapWidth / (scaleX > 0 ? scaleX : 1.0);
            double toDipY = (double)height / bitmapHeight / (scaleY > 0 ? scaleY : 1.0);

            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(packed.AsBuffer(), BitmapPixelFormat.Bgra8, bitmapWidth, bitmapHeight, BitmapAlphaMode.Ignore);
            var result = await engine.RecognizeAsync(bitmap);

            var lines = new List<OcrLineBox>();
            foreach (var line in result.Lines)
            {
                var words = new List<OcrWordBox>();
                double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
                foreach (var word in line.Words)
                {
                    var r = word.BoundingRect;
                    var box = new OcrRect(r.X * toDipX, r.Y * toDipY, r.Width * toDipX, r.Height * toDipY);
                    words.Add(new OcrWordBox(word.Text, box));
                    left = Math.Min(left, box.X);
                    top = Math.Min(top, box.Y);
                    right = Math.Max(right, box.X + box.Width);
                    bottom = Math.Max(bottom, box.Y + box.Height);
                }
                // The line's bounds are the union of its words.
                var bounds = words.Count > 0 ? new OcrRect(left, top, right - left, bottom - top) : default;
                lines.Add(new OcrLineBox(line.Text, bounds, words));
            }
            return new OcrRecognitionResult(true, null, lines);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("WindowsOcrService.RecognizeBgraAsync", ex);
            return new OcrRecognitionResult(false, UnavailableKey, Array.Empty<OcrLineBox>());
        }
    }

    /// <summary>
    /// Packed rows (stride = width × 4) as the bitmap wants them; scaled down with WPF imaging only
    /// when a side passes the engine's limit.
    /// </summary>
    private static byte[] FitForEngine(byte[] bgra, int width, int height, int stride, int maxDimension, out int fitWidth, out int fitHeight)
    {
        fitWidth = width;
        fitHeight = height;
        if (maxDimension <= 0 || Math.Max(width, height) <= maxDimension)
        {
            return stride == width * 4
                ? bgra
                : Win32ScreenCapture.SliceRegionBgra(bgra, width, height, stride, new System.Drawing.Rectangle(0, 0, width, height), out _, out _, out _);
        }

        double factor = (double)maxDimension / Math.Max(width, height);
        var scaled = new TransformedBitmap(
            BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, stride),
            new ScaleTransform(factor, factor));
        fitWidth = scaled.PixelWidth;
        fitHeight = scaled.PixelHeight;
        var packed = new byte[fitWidth * 4 * fitHeight];
        scaled.CopyPixels(packed, fitWidth * 4, 0);
        return packed;
    }
}
