using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using CynoTra.Infrastructure;
using Microsoft.Win32.SafeHandles;

namespace CynoTra.Native;

/// <summary>
/// Icons and cursors built from 32-bit bitmaps through CreateIconIndirect, which keeps per-pixel
/// alpha (Bitmap.GetHicon drops it).
/// </summary>
public static class Win32CursorHelper
{
    private const int CursorSize = 32;
    private const uint BI_BITFIELDS = 3;

    private static readonly Lazy<System.Windows.Input.Cursor?> CrosshairCursor = new(() => CreateDrawnCursor(DrawColorfulCrosshair));
    private static readonly Lazy<System.Windows.Input.Cursor?> DotCursor = new(() => CreateDrawnCursor(DrawTranslucentDot));

    /// <summary>Only the fields up to the alpha mask are set; the rest of the 124 bytes stay zero.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 124)]
    private struct BITMAPV5HEADER
    {
        public uint bV5Size;
        public int bV5Width;
        public int bV5Height;
        public ushort bV5Planes;
        public ushort bV5BitCount;
        public uint bV5Compression;
        public uint bV5SizeImage;
        public int bV5XPelsPerMeter;
        public int bV5YPelsPerMeter;
        public uint bV5ClrUsed;
        public uint bV5ClrImportant;
        public uint bV5RedMask;
        public uint bV5GreenMask;
        public uint bV5BlueMask;
        public uint bV5AlphaMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    /// <summary>Destroys the cursor when WPF's Cursor lets go of it.</summary>
    private sealed class SafeCursorHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeCursorHandle(IntPtr handle) : base(true) => SetHandle(handle);

        protected override bool ReleaseHandle() => DestroyCursor(handle);
    }

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPV5HEADER header, uint usage, out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitCount, byte[] bits);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr CreateIconIndirect(ref ICONINFO info);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyCursor(IntPtr hCursor);

    /// <summary>
    /// An icon with the bitmap's alpha. The returned Icon owns its own handle copy, so the bitmap
    /// may be disposed at once. Null on failure.
    /// </summary>
    public static Icon? CreateTrueAlphaIconFromBitmap(Bitmap bmp)
    {
        IntPtr hIcon = IntPtr.Zero;
        try
        {
            hIcon = CreateAlphaIconHandle(bmp, isIcon: true, 0, 0);
            if (hIcon == IntPtr.Zero) return null;
            // FromHandle does not own the handle; Clone copies it into an Icon that does.
            using var borrowed = Icon.FromHandle(hIcon);
            return (Icon)borrowed.Clone();
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Win32CursorHelper.CreateTrueAlphaIconFromBitmap", ex);
            return null;
        }
        finally
        {
            if (hIcon != IntPtr.Zero) DestroyIcon(hIcon);
        }
    }

    /// <summary>A crosshair with four coloured arms on a dark outline, hotspot at the centre. Created once.</summary>
    public static System.Windows.Input.Cursor? GetSharedColorfulCrosshairCursor() => CrosshairCursor.Value;

    /// <summary>A small half-transparent dot, hotspot at the centre. Created once.</summary>
    public static System.Windows.Input.Cursor? GetSharedTranslucentDotCursor() => DotCursor.Value;

    private static System.Windows.Input.Cursor? CreateDrawnCursor(Action<Graphics> draw)
    {
        try
        {
            using var bmp = new Bitmap(CursorSize, CursorSize, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                draw(g);
            }
            int hotspot = CursorSize / 2;
            IntPtr hCursor = CreateAlphaIconHandle(bmp, isIcon: false, hotspot, hotspot);
            if (hCursor == IntPtr.Zero) return null;
            return CursorInteropHelper.Create(new SafeCursorHandle(hCursor));
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Win32CursorHelper.CreateDrawnCursor", ex);
            return null;
        }
    }

    private static void DrawColorfulCrosshair(Graphics g)
    {
        const int c = CursorSize / 2;
        const int gap = 3;
        const int arm = 12;
        using (var outline = new Pen(Color.FromArgb(170, 0, 0, 0), 3f))
        {
            g.DrawLine(outline, c - arm, c, c - gap, c);
            g.DrawLine(outline, c + gap, c, c + arm, c);
            g.DrawLine(outline, c, c - arm, c, c - gap);
            g.DrawLine(outline, c, c + gap, c, c + arm);
        }
        var colors = new[] { Color.FromArgb(255, 59, 48), Color.FromArgb(52, 199, 89), Color.FromArgb(0, 122, 255), Color.FromArgb(255, 204, 0) };
        using (var left = new Pen(colors[0], 1f)) g.DrawLine(left, c - arm, c, c - gap, c);
        using (var right = new Pen(colors[1], 1f)) g.DrawLine(right, c + gap, c, c + arm, c);
        using (var top = new Pen(colors[2], 1f)) g.DrawLine(top, c, c - arm, c, c - gap);
        using (var bottom = new Pen(colors[3], 1f)) g.DrawLine(bottom, c, c + gap, c, c + arm);
        using var centre = new SolidBrush(Color.White);
        g.FillRectangle(centre, c, c, 1, 1);
    }

    private static void DrawTranslucentDot(Graphics g)
    {
        const int c = CursorSize / 2;
        const int r = 6;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(Color.FromArgb(140, 255, 255, 255));
        using var ring = new Pen(Color.FromArgb(160, 40, 40, 40), 1.5f);
        g.FillEllipse(fill, c - r, c - r, r * 2, r * 2);
        g.DrawEllipse(ring, c - r, c - r, r * 2, r * 2);
    }

    /// <summary>
    /// Copies the bitmap into a 32-bit top-down DIB section with an alpha mask and builds an icon
    /// or cursor from it. The straight-alpha read converts a premultiplied source.
    /// </summary>
    private static IntPtr CreateAlphaIconHandle(Bitmap bmp, bool isIcon, int hotX, int hotY)
    {
        int w = bmp.Width, h = bmp.Height;
        var header = new BITMAPV5HEADER
        {
            bV5Size = 124,
            bV5Width = w,
            bV5Height = -h,
            bV5Planes = 1,
            bV5BitCount = 32,
            bV5Compression = BI_BITFIELDS,
            bV5RedMask = 0x00FF0000,
            bV5GreenMask = 0x0000FF00,
            bV5BlueMask = 0x000000FF,
            bV5AlphaMask = 0xFF000000
        };
        IntPtr hColor = CreateDIBSection(IntPtr.Zero, ref header, 0, out IntPtr bits, IntPtr.Zero, 0);
        if (hColor == IntPtr.Zero) return IntPtr.Zero;
        // Monochrome rows are padded to 16 bits; an all-zero AND mask leaves the alpha in charge.
        IntPtr hMask = CreateBitmap(w, h, 1, 1, new byte[(w + 15) / 16 * 2 * h]);
        try
        {
            if (hMask == IntPtr.Zero) return IntPtr.Zero;
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, bits + y * row.Length, row.Length);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }

            var info = new ICONINFO { fIcon = isIcon, xHotspot = hotX, yHotspot = hotY, hbmMask = hMask, hbmColor = hColor };
            // CreateIconIndirect copies both bitmaps, so they are freed below either way.
            return CreateIconIndirect(ref info);
        }
        finally
        {
            Win32ScreenCapture.DeleteObject(hColor);
            if (hMask != IntPtr.Zero) Win32ScreenCapture.DeleteObject(hMask);
        }
    }
}
