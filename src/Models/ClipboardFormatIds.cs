/*
 * Defines named constants for the standard Windows clipboard format ids. ResolveStandardName maps
 * an id to its familiar "CF_" name. ClipFormatData holds a single format's id, name and raw bytes.
 * Ids with no named switch arm get a name built from the decimal number.
 */
using System;

namespace CynoTra.Models;

/// <summary>Windows 剪贴板标准 formatId（与 WinUser.h 一致）。</summary>
public static class ClipboardFormatIds
{
    public const uint Text = 1;
    public const uint Bitmap = 2;
    public const uint MetaFilePict = 3;
    public const uint Sylk = 4;
    public const uint Dif = 5;
    public const uint Tiff = 6;
    public const uint OemText = 7;
    public const uint Dib = 8;
    public const uint Palette = 9;
    public const uint PenData = 10;
    public const uint Riff = 11;
    public const uint Wave = 12;
    public const uint UnicodeText = 13;
    public const uint EnhMetaFile = 14;
    public const uint HDrop = 15;
    public const uint Locale = 16;
    public const uint DibV5 = 17;
    /// <summary>
    /// The owner-display and DSP ids have constants but no switch arm, so ResolveStandardName gives
    /// them numeric names.
    /// </summary>
    public const uint OwnerDisplay = 0x0080;
    /// <summary>Private DSP text segment.</summary>
    public const uint DspText = 0x0081;
    /// <summary>Private DSP bitmap segment.</summary>
    public const uint DspBitmap = 0x0082;
    /// <summary>Private DSP metafile picture segment.</summary>
    public const uint DspMetaFilePict = 0x0083;
    /// <summary>Private DSP enhanced metafile segment.</summary>
    public const uint DspEnhMetaFile = 0x008E;
    /// <summary>
    /// Windows assigns ids from this value upward to formats registered by name.
    /// </summary>
    public const uint RegisteredFormatFloor = 0xC000;

    /// <summary>
    /// Example: 13 gives "CF_UNICODETEXT", while 0x0080 falls through to "CF_128" and 0xC001 to
    /// "CF_49153".
    /// </summary>
    public static string ResolveStandardName(uint formatId) =>
        formatId switch
        {
            Text => "CF_TEXT",
            Bitmap => "CF_BITMAP",
            MetaFilePict => "CF_METAFILEPICT",
            Sylk => "CF_SYLK",
            Dif => "CF_DIF",
            Tiff => "CF_TIFF",
            OemText => "CF_OEMTEXT",
            Dib => "CF_DIB",
            Palette => "CF_PALETTE",
            PenData => "CF_PENDATA",
            Riff => "CF_RIFF",
            Wave => "CF_WAVE",
            UnicodeText => "CF_UNICODETEXT",
            EnhMetaFile => "CF_ENHMETAFILE",
            HDrop => "CF_HDROP",
            Locale => "CF_LOCALE",
            DibV5 => "CF_DIBV5",
            _ => $"CF_{formatId}"
        };
}

/// <summary>
/// One clipboard format's payload. FormatId is the numeric id, and IsCustom marks a format outside
/// the standard set.
/// </summary>
public sealed class ClipFormatData
{
    public long Id { get; set; }
    public long ItemId { get; set; }
    public uint FormatId { get; set; }
    public string FormatName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array, so RawData is never null unless it is assigned null.
    /// </summary>
    public byte[] RawData { get; set; } = Array.Empty<byte>();
    public bool IsCustom { get; set; }
}
