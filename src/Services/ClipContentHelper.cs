/*
 * Builds the stored form of text clips and answers small questions about clip content: SHA-256 hex
 * hashes for text and for sets of clipboard formats, a weighted guess whether text is code, a
 * short preview, and UTF-16 clipboard bytes. BuildManualTextItem calls BuildTextPayload, which
 * encodes the bytes once and feeds the same text to the preview, hash, code check and metadata, so
 * every field describes one input. All members are static and share only the compiled keyword
 * regex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CynoTra.Models;

namespace CynoTra.Services
{
    public static class ClipContentHelper
    {
        /// <summary>
        /// Hashes the UTF-8 bytes and returns uppercase hex, so equal text always gives the same
        /// 64-character string.
        /// </summary>
        public static string ComputeTextHash(string text){
            return Convert.ToHexString(
                SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
        }

        public static string ComputeFormatsHash(IReadOnlyList<ClipFormatData> formats)
        {
            using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)){
                // Sorting makes the hash independent of list order: custom formats sort by name,
                // standard ones by id padded to eight digits, so id 13 becomes "S:00000013" and
                // sorts before 49161 as "S:00049161"; ordinal order puts every "C:" key before any
                // "S:" key.
                var ordered = formats.OrderBy(
                        f => f.IsCustom ? "C:" + f.FormatName : "S:" + $"{f.FormatId:D8}",
                        StringComparer.Ordinal);
                foreach (var format in ordered){
                    // The header carries kind, id, name and data length ahead of the raw bytes, so
                    // shifting bytes from one format into the next changes the hashed stream.
                    var metaPart = Encoding.UTF8.GetBytes(
                        $"{(format.IsCustom ? "C" : "S")}|{format.FormatId}|{format.FormatName}|{format.RawData.Length}|");
                    hasher.AppendData(metaPart);
                    hasher.AppendData(format.RawData);
                }
                return Convert.ToHexString(hasher.GetHashAndReset());
            }
        }

        // Code detection
        // Weighted signal scoring to reduce false-positives for plain multi-line text.

        private static readonly Regex CodeKeywordPattern = new Regex(
            @"\b(function|class|public|private|protected|import|export|const|let|var|return|async|await|def|SELECT|INSERT|UPDATE|DELETE|namespace|using|struct|interface|template|std::)\b",
            RegexOptions.Compiled);

        /// <summary>
        /// A single line under 24 characters is never code; otherwise signals add points and 3 or
        /// more means code, so "const x = 1;\n" scores 2 for the keyword plus 1 for the semicolon
        /// line end, while braces alone reach only 2.
        /// </summary>
        public static bool LooksLikeCode(string text){
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (!text.Contains('\n') && text.Length < 24) return false;

            int score = 0;
            if (text.Contains("=>") || text.Contains("->") || text.Contains("::")) score += 2;
            if (text.Contains(";\n") || text.Contains(";\r\n") || text.TrimEnd().EndsWith(';')) score++;
            if (text.Contains('{') && text.Contains('}')) score += 2;
            // The pattern is case-sensitive, so SQL words count only in upper case.
            if (CodeKeywordPattern.IsMatch(text)) score += 2;
            if (text.Contains("    ") || text.Contains('\t')) score++;

            return score >= 3;
        }

        /// <summary>
        /// Joins up to maxLines lines with trailing whitespace removed, adds " …" when another line
        /// follows, and stops once maxChars is reached; the result is then cut to maxChars plus
        /// "…", so it can be one character longer than maxChars.
        /// </summary>
        public static string BuildTextPreview(string text, int maxLines = 4, int maxChars = 220){
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var sb = new StringBuilder();
            int count = 0;
            foreach (var line in lines){
                if (count >= maxLines){ sb.Append(" …"); break; }
                if (count > 0) sb.Append('\n');
                sb.Append(line.TrimEnd());
                count++;
                if (sb.Length >= maxChars) break;
            }
            var preview = sb.ToString();
            if (preview.Length > maxChars) preview = preview.Substring(0, maxChars) + "…";
            return preview;
        }

        // Clipboard text bytes
        // CF_UNICODETEXT: UTF-16 LE plus an explicit UTF-16 null terminator.

        public static byte[] EncodeUnicodeClipboardBytes(string text){
            // The terminator is appended before encoding, so "hi" becomes 6 bytes: 4 for the
            // letters and 2 for the null.
            return System.Text.Encoding.Unicode.GetBytes(text + "\0");
        }

        public static string DecodeUnicodeClipboardBytes(byte[] bytes){
            if (bytes.Length == 0) return string.Empty;
            var s = System.Text.Encoding.Unicode.GetString(bytes);
            // Everything from the first null on is dropped, which removes the terminator and any
            // bytes after it; text with an embedded null is cut there.
            var idx = s.IndexOf('\0');
            return idx < 0 ? s : s.Substring(0, idx);
        }

        public readonly record struct TextPayloadResult(
            ClipContentType ContentType,
            string PreviewText,
            string ContentHash,
            long TotalBytes,
            string MetaJson,
            List<ClipFormatData> Formats);

        /// <summary>
        /// Packs the text as a single UnicodeText format; TotalBytes counts the encoded bytes
        /// including the terminator, while ContentHash comes from the text itself rather than from
        /// the formats.
        /// </summary>
        public static TextPayloadResult BuildTextPayload(string text){
            var bytes = EncodeUnicodeClipboardBytes(text);
            var formats = new List<ClipFormatData>{
                new ClipFormatData{
                    FormatId  = ClipboardFormatIds.UnicodeText,
                    FormatName = ClipboardFormatIds.ResolveStandardName(ClipboardFormatIds.UnicodeText),
                    IsCustom  = false,
                    RawData   = bytes
                }
            };
            // Only \r\n is normalized here, and a trailing newline adds an empty last line, so
            // "a\nb\n" gives LineCount 3.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var meta = new ClipMetadata{
                CharCount    = text.Length,
                LineCount    = lines.Length,
                FormatNames  = new List<string>{ formats[0].FormatName }
            };
            return new TextPayloadResult(
                LooksLikeCode(text) ? ClipContentType.Code : ClipContentType.Text,
                BuildTextPreview(text),
                ComputeTextHash(text),
                bytes.Length,
                JsonSerializer.Serialize(meta),
                formats);
        }

        /// <summary>
        /// Both timestamps get the same Unix millisecond value; a blank title or note becomes null
        /// and others are trimmed, and the formats come back through the out parameter so the
        /// caller can store them with the item.
        /// </summary>
        public static ClipItem BuildManualTextItem(string text, string title, string note, string appKey, string profileKey, PinScope pinScope, out List<ClipFormatData> formats){
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var result = BuildTextPayload(text);
            formats = result.Formats;
            return new ClipItem{
                AppKey      = appKey,
                ProfileKey  = profileKey,
                ContentType = result.ContentType,
                Title       = string.IsNullOrWhiteSpace(title) ? null : title.Trim(),
                Note        = string.IsNullOrWhiteSpace(note)  ? null : note.Trim(),
                PreviewText = result.PreviewText,
                PlainText   = text,
                MetaJson    = result.MetaJson,
                ContentHash = result.ContentHash,
                PinScope    = pinScope,
                TotalBytes  = result.TotalBytes,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
                UseCount     = 0
            };
        }

        /// <summary>
        /// Uses 1024-based units: 1536 gives "1.5 KB" and 1048576 gives "1.00 MB"; the decimal
        /// separator follows the current culture.
        /// </summary>
        public static string FormatBytes(long bytes){
            if (bytes < 1024)    return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / 1048576.0:F2} MB";
        }
    }
}
