/*
 * Turns the raw formats read from one clipboard snapshot into a single ClipItem. BuildClipItem
 * decodes any text, then picks one content type in a fixed order: files first, then an image when
 * no text is present, then rich text, then plain text or code, and finally a custom binary item.
 * For each type it fills the preview text, the metadata JSON and the content hash. Thumbnails come
 * from TryBuildImageThumbnail, which tries the PNG bytes first. If those fail, it uses a DIB that
 * WrapDibAsBmp has prefixed with a BMP file header so the WPF decoders accept it. Every method is
 * static and no state is shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using CynoTra.Models;
using CynoTra.Native;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace CynoTra.Services
{
    public static class ClipboardCaptureProcessor
    {
        /// <summary>
        /// Returns null when there are no formats, or when the only content is text that is empty
        /// or whitespace. Otherwise exactly one branch below sets contentType, previewText and
        /// contentHash, and the app and profile keys are stored lowercased.
        /// </summary>
        public static ClipItem? BuildClipItem(
            IReadOnlyList<ClipFormatData> formats, 
            string appKey, 
            string profileKey, 
            bool truncatedOversized)
        {
            // With an empty list there is nothing to describe, so callers receive null and save
            // nothing.
            if (formats.Count == 0) return null;

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The sizes are summed as long so that several large formats cannot overflow an int
            // total.
            long totalBytes = formats.Sum(f => (long)f.RawData.Length);

            // A format with no name is listed as "CF_" plus its id, so id 49161 becomes
            // "CF_49161". Names that differ only by case collapse into one entry, and the first
            // spelling is kept.
            var formatNames = formats.Select(f => string.IsNullOrWhiteSpace(f.FormatName) 
                ? $"CF_{f.FormatId}" : f.FormatName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            var meta = new ClipMetadata
            {
                FormatNames = formatNames,
                TruncatedOversizedFormats = truncatedOversized
            };

            // Pick representation priority
            var unicodeFmt = formats.FirstOrDefault(f => f.FormatId == ClipboardFormatIds.UnicodeText && !f.IsCustom);
            // The standard formats are matched by id and must not be custom. PNG, HTML and RTF are
            // registered formats with no fixed id, so they are matched by name instead.
            var textFmt = formats.FirstOrDefault(f => f.FormatId == ClipboardFormatIds.Text && !f.IsCustom);
            var hDropFmt = formats.FirstOrDefault(f => f.FormatId == ClipboardFormatIds.HDrop && !f.IsCustom);
            var dibFmt = formats.FirstOrDefault(f => f.FormatId == ClipboardFormatIds.Dib && !f.IsCustom);
            var dibV5Fmt = formats.FirstOrDefault(f => f.FormatId == ClipboardFormatIds.DibV5 && !f.IsCustom);
            var pngFmt = formats.FirstOrDefault(f => string.Equals(f.FormatName, "PNG", StringComparison.OrdinalIgnoreCase));
            var richTextHtml = formats.FirstOrDefault(f => string.Equals(f.FormatName, "HTML Format", StringComparison.OrdinalIgnoreCase));
            var rtfFmt = formats.FirstOrDefault(f => string.Equals(f.FormatName, "Rich Text Format", StringComparison.OrdinalIgnoreCase));

            string? plainText = null;
            // Unicode text is preferred; the ANSI text format is used only when no Unicode format
            // exists.
            if (unicodeFmt != null)
                plainText = ClipContentHelper.DecodeUnicodeClipboardBytes(unicodeFmt.RawData);
            else if (textFmt != null)
            {
                // ANSI data usually ends with NUL padding, so the string is cut at the first NUL.
                // For example, bytes for "ab\0\0" give "ab".
                string raw = Win32Clipboard.AnsiEncoding.GetString(textFmt.RawData);
                int idx = raw.IndexOf('\0');
                plainText = idx >= 0 ? raw.Substring(0, idx) : raw;
            }

            ClipContentType contentType;
            string previewText;
            byte[]? thumbPng = null;
            string contentHash;

            // A file drop wins over every other format, including any text copied alongside it.
            if (hDropFmt != null)
            {
                var files = Win32Clipboard.ParseDropFilesBytes(hDropFmt.RawData);
                contentType = ClipContentType.Files;
                meta.FileCount = files.Count;
                // FileCount keeps the full number of files, but only the first 10 paths are stored
                // in the metadata.
                meta.FilePaths = files.Take(10).ToList();

                // Only the first four entries are named in the preview. Entries whose file name
                // comes out empty, such as a path ending in a separator, are dropped.
                var firstNames = files.Take(4).Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).ToList();
                // A single file shows its name, a newline and its full path. Six files would show
                // the count, four names and a trailing " …" because the count exceeds four.
                previewText = files.Count == 1
                    ? (firstNames.FirstOrDefault() ?? files[0]) + "\n" + files[0]
                    : $"{files.Count} 个文件: {string.Join(", ", firstNames)}{(files.Count > 4 ? " …" : string.Empty)}";

                // Text that came with the drop is kept; without it, the paths joined by newlines
                // become the plain text.
                if (plainText == null) plainText = string.Join(Environment.NewLine, files);
                // The paths are sorted case-insensitively before hashing, so the same set copied
                // in another order gives the same hash. The "FILES:" prefix keeps it from matching
                // the hash of identical text.
                contentHash = ClipContentHelper.ComputeTextHash("FILES:" + string.Join("|", files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase)));
            }
            else if ((dibFmt != null || dibV5Fmt != null || pngFmt != null) && string.IsNullOrEmpty(plainText))
            {
                // This branch runs only when there is no text, so an image copied together with
                // text is handled by the rich-text or text branch.
                contentType = ClipContentType.Image;
                // A DibV5 is preferred over a plain Dib, and both are used only if the PNG fails
                // to decode.
                if (TryBuildImageThumbnail(
                    pngFmt?.RawData, 
                    dibV5Fmt?.RawData ?? dibFmt?.RawData, 
                    out byte[]? tb, 
                    out int ow, 
                    out int oh))
                {
                    thumbPng = tb;
                    meta.ImageWidth = ow;
                    meta.ImageHeight = oh;
                    previewText = $"图片 {ow} × {oh} ({ClipContentHelper.FormatBytes(totalBytes)})";
                }
                else
                {
                    previewText = "图片 (" + ClipContentHelper.FormatBytes(totalBytes) + ")";
                }
                // Images are hashed over all their formats, because there is no text to hash.
                contentHash = ClipContentHelper.ComputeFormatsHash(formats);
            }
            else if (!string.IsNullOrEmpty(plainText) && (richTextHtml != null || rtfFmt != null))
            {
                // Reaching this branch requires non-empty text plus an HTML or RTF format.
                if (string.IsNullOrWhiteSpace(plainText) && dibFmt == null && dibV5Fmt == null && pngFmt == null)
                    return null;
                contentType = ClipContentType.RichText;
                meta.CharCount = plainText.Length;
                // Lines are counted as newline splits, so "a\nb\n" counts 3, the empty tail
                // included.
                meta.LineCount = plainText!.Replace("\r\n", "\n").Split('\n').Length;
                // The values 4 and 220 are passed as the preview limits, the same as in the
                // plain-text branch.
                previewText = ClipContentHelper.BuildTextPreview(plainText, 4, 220);
                // Rich text may also carry an image; the thumbnail is optional, and thumbPng stays
                // null when it fails.
                if (TryBuildImageThumbnail(pngFmt?.RawData, dibV5Fmt?.RawData ?? dibFmt?.RawData, out var rtTb, out int rtW, out int rtH))
                {
                    thumbPng = rtTb;
                    meta.ImageWidth = rtW;
                    meta.ImageHeight = rtH;
                }
                // The hash covers every format, so the same text with different formatting is
                // stored as a separate item.
                contentHash = ClipContentHelper.ComputeFormatsHash(formats);
            }
            else if (plainText != null)
            {
                // Whitespace-only text yields no item at all, rather than a blank entry.
                if (string.IsNullOrWhiteSpace(plainText)) return null;
                // ClipContentHelper.LooksLikeCode decides between Code and Text; both are stored
                // the same way.
                contentType = ClipContentHelper.LooksLikeCode(plainText) ? ClipContentType.Code : ClipContentType.Text;
                meta.CharCount = plainText.Length;
                meta.LineCount = plainText.Replace("\r\n", "\n").Split('\n').Length;
                previewText = ClipContentHelper.BuildTextPreview(plainText, 4, 220);
                // Only the text is hashed, so the same text copied from different sources gets the
                // same hash.
                contentHash = ClipContentHelper.ComputeTextHash(plainText);
            }
            else
            {
                // The fallback when there are no files, image or text: the item is labelled with
                // the first format name and the total format count.
                contentType = ClipContentType.Custom;
                string name = formatNames.FirstOrDefault() ?? "Unknown Binary";
                previewText = $"自定义格式: {name} ({formatNames.Count} 种格式 · {ClipContentHelper.FormatBytes(totalBytes)})";
                contentHash = ClipContentHelper.ComputeFormatsHash(formats);
            }

            // New items start unpinned and unused, with created and updated times both set to the
            // same capture time.
            return new ClipItem
            {
                AppKey = appKey.ToLowerInvariant(),
                ProfileKey = profileKey.ToLowerInvariant(),
                ContentType = contentType,
                PreviewText = previewText,
                PlainText = plainText,
                ThumbnailPng = thumbPng,
                MetaJson = JsonSerializer.Serialize(meta),
                ContentHash = contentHash,
                PinScope = PinScope.None,
                TotalBytes = totalBytes,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
                UseCount = 0
            };
        }

        /// <summary>
        /// Scales the image down to fit within maxThumbWidth by maxThumbHeight, keeps its aspect
        /// ratio and never enlarges it. For 1120×480, scaleX is 0.25 and scaleY is 0.333, so the
        /// scale is 0.25 and the result is 280×120. A 100×50 image gets scale 1 and is encoded
        /// unchanged.
        /// </summary>
        public static bool TryBuildImageThumbnail(
            byte[]? pngBytes, 
            byte[]? dibBytes, 
            out byte[]? thumbnailPng, 
            out int originalWidth, 
            out int originalHeight, 
            int maxThumbWidth = 280, 
            int maxThumbHeight = 160)
        {
            // The out values are set before any work, so every false return leaves them null and
            // 0.
            thumbnailPng = null;
            originalWidth = 0;
            originalHeight = 0;

            BitmapSource? sourceBitmap = null;
            try
            {
                // Input of 8 bytes or fewer cannot hold more than the PNG signature, so it is not
                // decoded.
                if (pngBytes != null && pngBytes.Length > 8)
                {
                    sourceBitmap = TryDecodeBitmapStream(pngBytes);
                }

                // 40 bytes is the smallest BITMAPINFOHEADER, so anything shorter cannot be a DIB.
                if (sourceBitmap == null && dibBytes != null && dibBytes.Length >= 40)
                {
                    byte[]? bmpFile = WrapDibAsBmp(dibBytes);
                    if (bmpFile != null)
                    {
                        sourceBitmap = TryDecodeBitmapStream(bmpFile);
                    }
                }

                if (sourceBitmap == null) return false;

                originalWidth = sourceBitmap.PixelWidth;
                originalHeight = sourceBitmap.PixelHeight;
                // A decoded frame with a zero size cannot be scaled, because the scale would need
                // a division by zero.
                if (originalWidth <= 0 || originalHeight <= 0) return false;

                double scaleX = (double)maxThumbWidth / originalWidth;
                double scaleY = (double)maxThumbHeight / originalHeight;
                double scale = Math.Min(1.0, Math.Min(scaleX, scaleY));

                // A scale at or above 0.999 skips the transform and encodes the source as it is.
                BitmapSource thumbBmp = scale < 0.999
                    ? new TransformedBitmap(sourceBitmap, new System.Windows.Media.ScaleTransform(scale, scale))
                    : sourceBitmap;

                // Freezing makes the bitmap immutable, so it can be used from threads other than
                // the one that created it.
                if (thumbBmp.CanFreeze) thumbBmp.Freeze();

                using var ms = new MemoryStream();
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(thumbBmp));
                encoder.Save(ms);
                thumbnailPng = ms.ToArray();
                return true;
            }
            catch
            {
                // Any decode, transform or encode exception turns into a false result instead of
                // an error for the caller.
                return false;
            }
        }

        /// <summary>
        /// Returns the first frame, or null when there are no frames or decoding throws.
        /// BitmapCacheOption.OnLoad reads all the pixels before the using block disposes the
        /// stream.
        /// </summary>
        private static BitmapSource? TryDecodeBitmapStream(byte[] bytes)
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                var decoder = BitmapDecoder.Create(
                    ms, 
                    BitmapCreateOptions.PreservePixelFormat, 
                    BitmapCacheOption.OnLoad);

                if (decoder.Frames.Count == 0) return null;

                var frame = decoder.Frames[0];
                if (frame.CanFreeze) frame.Freeze();
                return frame;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a BMP file by prepending a 14-byte BITMAPFILEHEADER to the DIB. The header holds
        /// "BM", the total file size and the offset where the pixel bits begin. The reserved bytes
        /// are left at zero.
        /// </summary>
        public static byte[]? WrapDibAsBmp(byte[] dibBytes)
        {
            if (dibBytes.Length < 40) return null;

            // biSize must cover at least a 40-byte header and fit inside the data; otherwise null
            // is returned.
            int biSize = BitConverter.ToInt32(dibBytes, 0);
            if (biSize < 40 || biSize > dibBytes.Length) return null;

            // biBitCount, biCompression and biClrUsed are read from their BITMAPINFOHEADER offsets
            // 14, 16 and 32.
            ushort biBitCount = BitConverter.ToUInt16(dibBytes, 14);
            uint biCompression = BitConverter.ToUInt32(dibBytes, 16);
            uint biClrUsed = BitConverter.ToUInt32(dibBytes, 32);

            // Each color table entry is 4 bytes. An 8-bit DIB with biClrUsed 0 gets 256 × 4 = 1024
            // bytes. BI_BITFIELDS with a 40-byte header adds three 4-byte masks, which is 12
            // bytes.
            int colorTableSize;
            if (biClrUsed > 0)
                colorTableSize = (int)biClrUsed * 4;
            else if (biBitCount <= 8)
                colorTableSize = (1 << biBitCount) * 4;
            else if (biSize == 40 && biCompression == 3) // BI_BITFIELDS
                colorTableSize = 12;
            else
                colorTableSize = 0;

            const int fileHeaderSize = 14;
            int fileSize = fileHeaderSize + dibBytes.Length;
            // For a 24-bit DIB with a 40-byte header, the bits start at 14 + 40 + 0 = 54.
            int bitsOffset = fileHeaderSize + biSize + colorTableSize;
            // If the computed table would run past the end of the data, the offset falls back to
            // just after the info header.
            if (bitsOffset > fileSize) bitsOffset = fileHeaderSize + biSize;

            var bmpFile = new byte[fileSize];
            bmpFile[0] = (byte)'B';
            bmpFile[1] = (byte)'M';
            // The file size and the offset are written little-endian at bytes 2 and 10, as the BMP
            // header layout requires.
            BitConverter.GetBytes(fileSize).CopyTo(bmpFile, 2);
            BitConverter.GetBytes(bitsOffset).CopyTo(bmpFile, 10);
            Buffer.BlockCopy(dibBytes, 0, bmpFile, fileHeaderSize, dibBytes.Length);

            return bmpFile;
        }
    }
}
