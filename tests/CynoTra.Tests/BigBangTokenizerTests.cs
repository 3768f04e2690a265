using System;
using System.Linq;
using CynoTra.Models;
using CynoTra.Services;
using Xunit;

namespace CynoTra.Tests;

public sealed class BigBangTokenizerTests
{
    /// <summary>A line of words laid left to right, each 20 wide (Latin words 40) with no gaps, at row y.</summary>
    private static OcrLineBox Line(double y, params string[] words)
    {
        double x = 0;
        var boxes = words.Select(w =>
        {
            // Multi-character CJK words get 40 as well, so only a single CJK character is 20 wide.
            double width = BigBangTokenizer.ContainsCjk(w) && w.Length == 1 ? 20 : 40;
            var box = new OcrWordBox(w, new OcrRect(x, y, width, 20));
            // Each box starts where the last ended, so neighbouring words have no gap and can join
            // into one phrase.
            x += width;
            return box;
        }).ToList();
        return new OcrLineBox(string.Join(" ", words), new OcrRect(0, y, x, 20), boxes);
    }

    [Fact]
    public void Tokenize_WordMode_MergesCjkSinglesIntoPhrasesAndKeepsLatinWordsWhole()
    {
        var lines = new[] { Line(0, "我", "的", "书", "很", "好", "OK"), Line(30, "中", "文", "Hello") };

        var tokens = BigBangTokenizer.Tokenize(lines, charMode: false);

        Assert.Equal(new[] { "我", "的", "书很好", "OK", "中文", "Hello" }, tokens.Select(t => t.Text));
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, tokens.Select(t => t.Index)); // indices run across lines
        Assert.Equal(new[] { 0, 0, 0, 0, 1, 1 }, tokens.Select(t => t.LineIndex));
        // "书" starts after two 20-wide words at x 40, and three 20-wide characters give width 60.
        Assert.Equal(new OcrRect(40, 0, 60, 20), tokens[2].Bounds); // union of the phrase's words
        Assert.Equal(new[] { true, true, true, false, true, false }, tokens.Select(t => t.IsCjk));
    }

    [Theory]
    [InlineData(4, "4")]
    [InlineData(5, "3+2")]
    [InlineData(7, "3+4")]
    public void Tokenize_WordMode_SplitsLongCjkRunsAsItsCommentSays(int runLength, string expected)
    {
        // Each character becomes its own single-character word, so the whole run touches and is
        // split only by length.
        var run = "天地玄黄宇宙洪荒".Take(runLength).Select(c => c.ToString()).ToArray();

        var tokens = BigBangTokenizer.Tokenize(new[] { Line(0, run) }, charMode: false);

        Assert.Equal(expected, string.Join("+", tokens.Select(t => t.Text.Length)));
    }

    [Fact]
    public void Tokenize_WordMode_AWideGapStartsANewPhrase()
    {
        var line = new OcrLineBox("甲乙", new OcrRect(0, 0, 60, 20), new[]
        {
            new OcrWordBox("甲", new OcrRect(0, 0, 20, 20)),
            new OcrWordBox("乙", new OcrRect(36, 0, 20, 20)), // gap 16 > max(10, 0.75 * 20)
        });

        Assert.Equal(new[] { "甲", "乙" }, BigBangTokenizer.Tokenize(new[] { line }, false).Select(t => t.Text));
    }

    [Fact]
    public void Tokenize_CharMode_SplitsMultiCharCjkWordsEvenlyAndLeavesOthersWhole()
    {
        var line = new OcrLineBox("你好 abc A中", new OcrRect(0, 0, 130, 20), new[]
        {
            new OcrWordBox("你好", new OcrRect(10, 0, 40, 20)),
            new OcrWordBox("abc", new OcrRect(60, 0, 30, 20)),
            new OcrWordBox("A中", new OcrRect(100, 0, 12, 20)),
        });

        var tokens = BigBangTokenizer.Tokenize(new[] { line }, charMode: true);

        // Any word holding a CJK character is split per character, even when mixed with Latin;
        // "abc" has none and stays whole.
        Assert.Equal(new[] { "你", "好", "abc", "A", "中" }, tokens.Select(t => t.Text));
        // "你好" is 40 wide from x 10, so each half is 20 and the second starts at 30.
        Assert.Equal(new OcrRect(30, 0, 20, 20), tokens[1].Bounds);
        Assert.Equal(new OcrRect(106, 0, 8, 20), tokens[4].Bounds); // 6 wide, kept at least 8
    }

    [Fact]
    public void Tokenize_LineWithoutWords_IsOneTokenAndBlankLinesNone()
    {
        var lines = new[]
        {
            new OcrLineBox("  whole line ", new OcrRect(0, 0, 100, 20), Array.Empty<OcrWordBox>()),
            new OcrLineBox("   ", new OcrRect(0, 30, 100, 20), Array.Empty<OcrWordBox>()),
        };

        // The text is trimmed, and a whitespace-only line yields no token at all.
        var token = Assert.Single(BigBangTokenizer.Tokenize(lines, false));
        Assert.Equal(("whole line", 0), (token.Text, token.LineIndex));
    }

    [Fact]
    public void JoinSelectedTokens_FollowsReadingOrderWithSpacesOnlyBetweenLettersOrDigits()
    {
        var tokens = BigBangTokenizer.Tokenize(new[] { Line(0, "Hello", "world", "!"), Line(30, "中", "文", "OK", "3", "km") }, false);

        // Selection order does not matter; "中文" + "OK" joins without a space.
        var text = BigBangTokenizer.JoinSelectedTokens(tokens.Reverse().ToList());

        // "!" sticks to "world" with no space, "3" and "km" get one, and each line change becomes
        // Environment.NewLine.
        Assert.Equal("Hello world!" + Environment.NewLine + "中文OK 3 km", text);
        Assert.Equal(string.Empty, BigBangTokenizer.JoinSelectedTokens(Array.Empty<BigBangToken>()));
    }

    [Fact]
    public void JoinAllLines_JoinsWordsByTheSpacingRuleAndKeepsBlankLines()
    {
        var lines = new[]
        {
            Line(0, "hello", "world"),
            new OcrLineBox("  ", new OcrRect(0, 30, 10, 20), Array.Empty<OcrWordBox>()),
            Line(60, "a", "中", "(", "x", ")"),
        };

        // The blank line stays as an empty line, and brackets join without spaces.
        Assert.Equal("hello world" + Environment.NewLine + Environment.NewLine + "a中(x)", BigBangTokenizer.JoinAllLines(lines));
    }
}
