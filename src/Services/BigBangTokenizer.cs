/*
 * Turns OCR lines into selectable tokens and joins selected tokens or whole lines back into text.
 * Each token carries its line index, a running index and a bounding box. Tokenize chooses per line
 * between character mode, which splits CJK words into single characters with estimated boxes, and
 * smart mode, which merges runs of single CJK characters into short phrases broken at gaps and
 * particles. The running index is passed through both emitters by reference, and
 * JoinSelectedTokens sorts on it to restore reading order. Both join methods share one spacing
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CynoTra.Models;

namespace CynoTra.Services
{
    public static class BigBangTokenizer
    {
        /// <summary>
        /// Function characters that smart mode never merges into a phrase. Each becomes its own
        /// token and ends the phrase before it.
        /// </summary>
        private static readonly HashSet<char> CjkBreakParticles = new HashSet<char>
        {
            '的', '了', '在', '是', '和', '与', '或', '及', '把', '被', '让', '给', '对', '为',
            '于', '从', '向', '到', '以'
        };

        /// <summary>
        /// Token indexes keep rising across all lines, so Index orders tokens within and across
        /// lines. A line without word boxes but with text becomes one token spanning the line
        /// bounds; if its text is only whitespace, it yields nothing.
        /// </summary>
        public static IReadOnlyList<BigBangToken> Tokenize(IReadOnlyList<OcrLineBox> lines, bool charMode)
        {
            var output = new List<BigBangToken>();
            if (lines.Count == 0)
                return output;

            var tokenIndex = 0;
            for (var li = 0; li < lines.Count; li++)
            {
                var line = lines[li];
                if (line.Words.Count == 0)
                {
                    if (!string.IsNullOrWhiteSpace(line.Text))
                    {
                        var lt = line.Text.Trim();
                        output.Add(new BigBangToken(tokenIndex++, li, lt, ContainsCjk(lt), line.Bounds));
                    }
                    continue;
                }

                if (charMode)
                {
                    EmitCharModeLine(line, li, ref tokenIndex, output);
                    continue;
                }

                EmitSmartPhraseLine(line, li, ref tokenIndex, output);
            }

            return output;
        }

        /// <summary>
        /// Selection order does not matter because tokens are sorted by line and then by index.
        /// Each change of line inserts one line break, even when lines in between are unselected.
        /// Tokens on the same line get a space only where NeedsSpaceBetween asks for one.
        /// </summary>
        public static string JoinSelectedTokens(IReadOnlyList<BigBangToken> selected)
        {
            if (selected.Count == 0)
                return string.Empty;

            var ordered = selected
                .OrderBy(t => t.LineIndex)
                .ThenBy(t => t.Index)
                .ToList();

            var sb = new StringBuilder();
            BigBangToken prev = null;
            foreach (var token in ordered)
            {
                if (prev != null)
                {
                    if (token.LineIndex != prev.LineIndex)
                        sb.AppendLine();
                    else if (NeedsSpaceBetween(prev.Text, token.Text))
                        sb.Append(' ');
                }

                sb.Append(token.Text);
                prev = token;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the whole text without tokenizing: one line break per OCR line, word-less lines
        /// use their trimmed text, and blank words are skipped without affecting spacing.
        /// </summary>
        public static string JoinAllLines(IReadOnlyList<OcrLineBox> lines)
        {
            if (lines.Count == 0)
                return string.Empty;

            var sb = new StringBuilder();
            for (var li = 0; li < lines.Count; li++)
            {
                if (li > 0)
                    sb.AppendLine();

                var line = lines[li];
                if (line.Words.Count == 0)
                {
                    sb.Append(line.Text.Trim());
                    continue;
                }

                string prev = null;
                foreach (var w in line.Words)
                {
                    var t = w.Text.Trim();
                    if (t.Length == 0)
                        continue;

                    if (prev != null && NeedsSpaceBetween(prev, t))
                        sb.Append(' ');

                    sb.Append(t);
                    prev = t;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Words without CJK, and single characters, stay whole. A longer word containing CJK is
        /// split into single characters that share its width equally, including any Latin
        /// characters in it.
        /// </summary>
        private static void EmitCharModeLine(OcrLineBox line, int lineIdx, ref int tokenIndex, List<BigBangToken> output)
        {
            foreach (var word in line.Words)
            {
                var raw = word.Text.Trim();
                if (raw.Length == 0)
                    continue;

                if (!ContainsCjk(raw) || raw.Length == 1)
                {
                    output.Add(new BigBangToken(tokenIndex++, lineIdx, raw, IsCjkChar(raw[0]), word.Bounds));
                    continue;
                }

                // For a three-character word 60 wide at X 100, each character gets width 20 and
                // starts at 100, 120 and 140. A width below 8 is raised to 8.
                var charWidth = word.Bounds.Width / raw.Length;
                for (var ci = 0; ci < raw.Length; ci++)
                {
                    var ch = raw[ci];
                    // A skipped whitespace character still takes up its slot, because ci keeps
                    // counting.
                    if (char.IsWhiteSpace(ch))
                        continue;

                    var chRect = new OcrRect(
                        word.Bounds.X + (ci * charWidth),
                        word.Bounds.Y,
                        Math.Max(8, charWidth),
                        word.Bounds.Height);
                    output.Add(new BigBangToken(tokenIndex++, lineIdx, ch.ToString(), IsCjkChar(ch), chRect));
                }
            }
        }

        /// <summary>
        /// Merges runs of single-character CJK words into phrase tokens. Any other word is emitted
        /// whole and closes the current run.
        /// </summary>
        private static void EmitSmartPhraseLine(OcrLineBox line, int lineIdx, ref int tokenIndex, List<BigBangToken> output)
        {
            // A local copy is used because a local function cannot capture a ref parameter. It is
            // written back to tokenIndex at the end.
            var nextIdx = tokenIndex;
            var cjkBuf = new StringBuilder();
            OcrRect? cjkRect = null;

            void FlushCjkBuffer()
            {
                if (cjkBuf.Length == 0 || cjkRect == null)
                    return;

                output.Add(new BigBangToken(nextIdx++, lineIdx, cjkBuf.ToString(), true, cjkRect.Value));
                cjkBuf.Clear();
                cjkRect = null;
            }

            cjkRect = null;

            for (var wi = 0; wi < line.Words.Count; wi++)
            {
                var word = line.Words[wi];
                var raw = word.Text.Trim();
                if (raw.Length == 0)
                    continue;

                if (raw.Length == 1 && IsCjkChar(raw[0]))
                {
                    var ch = raw[0];
                    if (cjkRect != null)
                    {
                        var gapX = word.Bounds.X - (cjkRect.Value.X + cjkRect.Value.Width);
                        // A run is broken at a visible gap. With a height of 20 the threshold is
                        // 15, so a gap of 18 starts a new phrase.
                        var gapThreshold = Math.Max(10, word.Bounds.Height * 0.75);
                        if (gapX > gapThreshold)
                            FlushCjkBuffer();
                    }

                    if (CjkBreakParticles.Contains(ch))
                    {
                        FlushCjkBuffer();
                        output.Add(new BigBangToken(nextIdx++, lineIdx, raw, true, word.Bounds));
                        continue;
                    }

                    cjkBuf.Append(ch);
                    cjkRect = cjkRect == null ? word.Bounds : UnionRect(cjkRect.Value, word.Bounds);

                    // From three characters on, the run closes unless exactly one more
                    // non-particle single character follows, so no lone character is left behind.
                    // Five characters split as 3 + 2, while four stay together. This lookahead
                    // does not check gaps.
                    if (cjkBuf.Length >= 3)
                    {
                        var nextSingle = wi + 1 < line.Words.Count && IsNonParticleSingleCjk(line.Words[wi + 1].Text);
                        var nextNextSingle = wi + 2 < line.Words.Count && IsNonParticleSingleCjk(line.Words[wi + 2].Text);
                        if (!nextSingle || nextNextSingle)
                            FlushCjkBuffer();
                    }

                    continue;
                }

                FlushCjkBuffer();
                output.Add(new BigBangToken(nextIdx++, lineIdx, raw, ContainsCjk(raw), word.Bounds));
            }

            // Closes a run that reaches the end of the line.
            FlushCjkBuffer();
            tokenIndex = nextIdx;
        }

        private static bool IsNonParticleSingleCjk(string raw)
        {
            var t = raw.Trim();
            return t.Length == 1 && IsCjkChar(t[0]) && !CjkBreakParticles.Contains(t[0]);
        }

        /// <summary>
        /// Bounding box of both rectangles, with width and height kept at least 1.
        /// </summary>
        private static OcrRect UnionRect(OcrRect a, OcrRect b)
        {
            var x = Math.Min(a.X, b.X);
            var y = Math.Min(a.Y, b.Y);
            var r = Math.Max(a.X + a.Width, b.X + b.Width);
            var bm = Math.Max(a.Y + a.Height, b.Y + b.Height);
            return new OcrRect(x, y, Math.Max(1, r - x), Math.Max(1, bm - y));
        }

        /// <summary>
        /// Decides from the last character of the left text and the first of the right. There is no
        /// space next to CJK, before closing punctuation or after opening punctuation, and a space
        /// only between two letters or digits. So "Hello" and "world" join as "Hello world", but
        /// "Hello" and "," join as "Hello,".
        /// </summary>
        private static bool NeedsSpaceBetween(string left, string right)
        {
            if (left.Length == 0 || right.Length == 0)
                return false;

            var l = left[left.Length - 1];
            var r = right[0];

            if (IsCjkChar(l) || IsCjkChar(r))
                return false;

            if (IsClosingPunctuation(r) || IsOpeningPunctuation(l))
                return false;

            return char.IsLetterOrDigit(l) && char.IsLetterOrDigit(r);
        }

        private static bool IsClosingPunctuation(char c)
        {
            switch (c)
            {
                case '.':
                case ',':
                case ';':
                case ':':
                case '!':
                case '?':
                case ')':
                case ']':
                case '}':
                case '、':
                case '。':
                case '，':
                case '！':
                case '？':
                case '：':
                case '；':
                case '》':
                case '】':
                case '）':
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsOpeningPunctuation(char c)
        {
            switch (c)
            {
                case '(':
                case '[':
                case '{':
                case '《':
                case '【':
                case '（':
                    return true;
                default:
                    return false;
            }
        }

        public static bool ContainsCjk(string s)
        {
            for (var i = 0; i < s.Length; i++)
            {
                if (IsCjkChar(s[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Covers CJK Unified Ideographs, Extension A and Compatibility Ideographs in single UTF-16
        /// units. Kana, Hangul and characters outside the basic plane do not count.
        /// </summary>
        public static bool IsCjkChar(char c)
        {
            return (c >= '\u4E00' && c <= '\u9FFF')
                || (c >= '\u3400' && c <= '\u4DBF')
                || (c >= '\uF900' && c <= '\uFAFF');
        }
    }
}
