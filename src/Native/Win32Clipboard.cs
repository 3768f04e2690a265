using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CynoTra.Infrastructure;
using CynoTra.Models;
using CynoTra.Services;

namespace CynoTra.Native;

/// <summary>
/// The raw clipboard: format listener, sequence number and owner, reading every memory-backed
/// format and writing formats back.
/// </summary>
public static class Win32Clipboard
{
    /// <summary>What one read of the clipboard returned.</summary>
    public sealed class CaptureResult
    {
        public List<ClipFormatData> Formats { get; } = new();
        /// <summary>At least one format was over the size limit and left out.</summary>
        public bool TruncatedOversized { get; set; }
        /// <summary>The source asked clipboard monitors and history to skip this content.</summary>
        public bool ExcludedByPrivacyMarker { get; set; }
    }

    private const uint GMEM_MOVEABLE = 0x0002;
    private const int OpenAttempts = 10;
    private const int OpenRetryDelayMs = 15;
    private const string ExcludeMarkerName = "ExcludeClipboardContentFromMonitorProcessing";
    private const string HistoryMarkerName = "CanIncludeInClipboardHistory";

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    /// <summary>Changes with every clipboard change; the coordinator uses it to spot its own writes.</summary>
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    public static extern IntPtr GetClipboardOwner();

    /// <summary>Registered ids are only valid for the current logon session.</summary>
    [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint RegisterClipboardFormat(string name);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint EnumClipboardFormats(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClipboardData(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr hMem);

    [DllImport("user32.dll", EntryPoint = "GetClipboardFormatNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetClipboardFormatName(uint format, StringBuilder name, int maxCount);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern UIntPtr GlobalSize(IntPtr hMem);

    /// <summary>
    /// Reads every HGLOBAL format currently on the clipboard. Null when the clipboard cannot be
    /// opened or holds nothing. maxSizeBytes 0 means no limit; a larger format is left out and
    /// flagged in TruncatedOversized.
    /// </summary>
    public static CaptureResult? CaptureCurrentClipboard(IntPtr ownerHwnd, long maxSizeBytes)
    {
        if (!TryOpenClipboard(ownerHwnd)) return null;
        try
        {
            var result = new CaptureResult();
            bool any = false;
            uint id = 0;
            while ((id = EnumClipboardFormats(id)) != 0)
            {
                any = true;
                // GDI-handle formats hold no global memory, so there are no bytes to copy.
                if (IsGdiHandleFormat(id)) continue;

                bool isCustom = id >= ClipboardFormatIds.RegisteredFormatFloor;
                string name = isCustom ? GetRegisteredName(id) : ClipboardFormatIds.ResolveStandardName(id);
                // Its presence alone is the marker, whatever data it carries.
                if (isCustom && string.Equals(name, ExcludeMarkerName, StringComparison.Ordinal))
                    result.ExcludedByPrivacyMarker = true;

                IntPtr hData = GetClipboardData(id);
                if (hData == IntPtr.Zero) continue;
                long size = (long)GlobalSize(hData).ToUInt64();
                if (size <= 0) continue;
                if (maxSizeBytes > 0 && size > maxSizeBytes)
                {
                    result.TruncatedOversized = true;
                    continue;
                }

                byte[]? raw = CopyGlobal(hData, size);
                if (raw == null) continue;

                // The history marker is a DWORD; 0 means "keep out of clipboard history".
                if (isCustom && string.Equals(name, HistoryMarkerName, StringComparison.Ordinal)
                    && raw.Length >= 4 && BitConverter.ToUInt32(raw, 0) == 0)
                    result.ExcludedByPrivacyMarker = true;

                result.Formats.Add(new ClipFormatData
                {
                    FormatId = id,
                    FormatName = name,
                    IsCustom = isCustom,
                    RawData = raw
                });
            }
            return any ? result : null;
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Win32Clipboard.CaptureCurrentClipboard", ex);
            return null;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>
    /// Empties the clipboard and writes each format as a movable global block. Custom formats are
    /// registered again by name, since a stored id is stale after a new logon. True only when
    /// every format was written.
    /// </summary>
    public static bool WriteFormatsToClipboard(IntPtr ownerHwnd, IReadOnlyList<ClipFormatData> formats)
    {
        if (!TryOpenClipboard(ownerHwnd)) return false;
        try
        {
            if (!EmptyClipboard()) return false;
            bool allWritten = true;
            foreach (var format in formats)
            {
                uint id = format.IsCustom && !string.IsNullOrEmpty(format.FormatName)
                    ? RegisterClipboardFormat(format.FormatName)
                    : format.FormatId;
                if (id == 0 || !SetGlobal(id, format.RawData))
                    allWritten = false;
            }
            return allWritten;
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Win32Clipboard.WriteFormatsToClipboard", ex);
            return false;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>Puts text on the clipboard as CF_UNICODETEXT (UTF-16 LE with a NUL terminator).</summary>
    public static bool WriteUnicodeText(IntPtr ownerHwnd, string text)
    {
        return WriteFormatsToClipboard(ownerHwnd, new List<ClipFormatData>
        {
            new ClipFormatData
            {
                FormatId = ClipboardFormatIds.UnicodeText,
                FormatName = ClipboardFormatIds.ResolveStandardName(ClipboardFormatIds.UnicodeText),
                IsCustom = false,
                RawData = ClipContentHelper.EncodeUnicodeClipboardBytes(text)
            }
        });
    }

    /// <summary>
    /// The system code page that ANSI clipboard data (CF_TEXT, non-wide CF_HDROP) is written in.
    /// Encoding.Default is UTF-8 on .NET, so it is only the fallback where no code page is known.
    /// </summary>
    internal static readonly Encoding AnsiEncoding = CodePagesEncodingProvider.Instance.GetEncoding(0) ?? Encoding.Default;

    /// <summary>
    /// Reads the path list of a CF_HDROP block: a DROPFILES header (pFiles offset at 0, fWide at
    /// 16) followed by NUL-separated paths ending in an empty one, UTF-16 when fWide, else the
    /// system code page as CF_TEXT is read. An empty list when the block is malformed.
    /// </summary>
    public static List<string> ParseDropFilesBytes(byte[] raw)
    {
        var files = new List<string>();
        // The DROPFILES header is 20 bytes: pFiles, pt (two ints), fNC, fWide.
        if (raw == null || raw.Length < 20) return files;
        uint offset = BitConverter.ToUInt32(raw, 0);
        bool wide = BitConverter.ToInt32(raw, 16) != 0;
        if (offset < 20 || offset >= raw.Length) return files;

        int charSize = wide ? 2 : 1;
        int pos = (int)offset;
        while (pos + charSize <= raw.Length)
        {
            int end = pos;
            while (end + charSize <= raw.Length && !IsNul(raw, end, wide)) end += charSize;
            // A list that runs off the end without its terminator is malformed.
            if (end + charSize > raw.Length) return new List<string>();
            if (end == pos) return files;
            files.Add(wide
                ? Encoding.Unicode.GetString(raw, pos, end - pos)
                : AnsiEncoding.GetString(raw, pos, end - pos));
            pos = end + charSize;
        }
        return new List<string>();
    }

    private static bool IsNul(byte[] raw, int index, bool wide) =>
        wide ? raw[index] == 0 && raw[index + 1] == 0 : raw[index] == 0;

    /// <summary>
    /// Another process may hold the clipboard for a moment right after it changes, so opening is
    /// retried for up to about 150 ms.
    /// </summary>
    private static bool TryOpenClipboard(IntPtr ownerHwnd)
    {
        for (int attempt = 0; attempt < OpenAttempts; attempt++)
        {
            if (OpenClipboard(ownerHwnd)) return true;
            Thread.Sleep(OpenRetryDelayMs);
        }
        return false;
    }

    private static bool IsGdiHandleFormat(uint id) =>
        id == ClipboardFormatIds.Bitmap || id == ClipboardFormatIds.MetaFilePict ||
        id == ClipboardFormatIds.Palette || id == ClipboardFormatIds.EnhMetaFile ||
        id == ClipboardFormatIds.OwnerDisplay || id == ClipboardFormatIds.DspText ||
        id == ClipboardFormatIds.DspBitmap || id == ClipboardFormatIds.DspMetaFilePict ||
        id == ClipboardFormatIds.DspEnhMetaFile ||
        // CF_GDIOBJFIRST..CF_GDIOBJLAST: application GDI objects.
        (id >= 0x0300 && id <= 0x03FF);

    private static string GetRegisteredName(uint id)
    {
        var sb = new StringBuilder(256);
        int len = GetClipboardFormatName(id, sb, sb.Capacity);
        return len > 0 ? sb.ToString() : ClipboardFormatIds.ResolveStandardName(id);
    }

    private static byte[]? CopyGlobal(IntPtr hData, long size)
    {
        IntPtr ptr = GlobalLock(hData);
        if (ptr == IntPtr.Zero) return null;
        try
        {
            var bytes = new byte[size];
            Marshal.Copy(ptr, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            GlobalUnlock(hData);
        }
    }

    private static bool SetGlobal(uint id, byte[] data)
    {
        // A zero-byte GlobalAlloc gives a discarded block, so at least one byte is allocated.
        IntPtr hMem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)(uint)Math.Max(1, data.Length));
        if (hMem == IntPtr.Zero) return false;
        IntPtr ptr = GlobalLock(hMem);
        if (ptr == IntPtr.Zero)
        {
            GlobalFree(hMem);
            return false;
        }
        if (data.Length > 0) Marshal.Copy(data, 0, ptr, data.Length);
        GlobalUnlock(hMem);
        // After a successful SetClipboardData the system owns the block; otherwise it is ours to free.
        if (SetClipboardData(id, hMem) == IntPtr.Zero)
        {
            GlobalFree(hMem);
            return false;
        }
        return true;
    }
}
