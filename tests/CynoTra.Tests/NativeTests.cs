/*
 * Checks Win32Clipboard.ParseDropFilesBytes, which reads the file list of a DROPFILES block:
 * well-formed wide and ANSI blocks give every path, and malformed blocks give an empty list rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CynoTra.Native;
using Xunit;

namespace CynoTra.Tests;

public class NativeTests
{
    /// <summary>A DROPFILES header (pFiles = 20, fWide at 16) followed by the given list bytes.</summary>
    private static byte[] DropFiles(bool wide, byte[] list)
    {
        // pFiles, the offset of the list, goes at byte 0 and fWide at byte 16; the list starts
        // right after the 20-byte header.
        var block = new byte[20 + list.Length];
        BitConverter.GetBytes(20u).CopyTo(block, 0);
        BitConverter.GetBytes(wide ? 1 : 0).CopyTo(block, 16);
        list.CopyTo(block, 20);
        return block;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ParseDropFilesBytes_ReadsBothPathsOfWideAndAnsiBlocks(bool wide)
    {
        // ANSI blocks use the system code page, so the test encodes them with Encoding.Default.
        var encoding = wide ? Encoding.Unicode : Encoding.Default;
        var block = DropFiles(wide, encoding.GetBytes("C:\\a\\one.txt\0D:\\two.png\0\0"));

        Assert.Equal(new List<string> { "C:\\a\\one.txt", "D:\\two.png" }, Win32Clipboard.ParseDropFilesBytes(block));
    }

    public static IEnumerable<object[]> MalformedBlocks()
    {
        yield return new object[] { new byte[12] }; // shorter than the header
        yield return new object[] { DropFiles(true, Encoding.Unicode.GetBytes("C:\\x.txt")) }; // no terminator
        var pastEnd = DropFiles(false, Encoding.ASCII.GetBytes("C:\\x.txt\0\0"));
        BitConverter.GetBytes(400u).CopyTo(pastEnd, 0); // pFiles beyond the block
        yield return new object[] { pastEnd };
    }

    [Theory]
    [MemberData(nameof(MalformedBlocks))]
    public void ParseDropFilesBytes_GivesEmptyListForMalformedBlocks(byte[] block)
    {
        Assert.Empty(Win32Clipboard.ParseDropFilesBytes(block));
    }
}
