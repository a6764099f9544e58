/*
 * Turns raw HTML bytes into text by trying an ordered list of charset names and returning the
 * first strict decoding that succeeds. GetCandidateCharsets builds the list from a byte-order
 * mark, the caller's charset, a charset= match near the page start, then utf-8 and windows-1252.
 * Unknown names or invalid bytes move Decode on to the next candidate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLMEVIO.AuthBroker.Core.Profiles;

/// <summary>
/// Decodes the SOLMEVIO portal's HTML stream with the character set the page actually declares.
/// </summary>
public static partial class SolmevioHtmlDecoder
{
    /// <summary>
    /// Only this many leading bytes are searched for a charset declaration.
    /// </summary>
    private const int MetaScanBytes = 8192;

    static SolmevioHtmlDecoder()
    {
        // Without this registration, windows-1252 and other legacy code pages can't be resolved.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string Decode(ReadOnlySpan<byte> bytes, string? declaredCharset = null)
    {
        if (bytes.IsEmpty)
        {
            return string.Empty;
        }

        foreach (var charset in GetCandidateCharsets(bytes, declaredCharset))
        {
            try
            {
                // Exception fallbacks make invalid byte sequences throw instead of becoming
                // replacement characters; a lone 0xE9 fails as UTF-8, so windows-1252 is tried
                // next.
                var encoding = Encoding.GetEncoding(
                    Encoding.GetEncoding(charset).CodePage,
                    EncoderFallback.ExceptionFallback,
                    DecoderFallback.ExceptionFallback);
                // A byte-order mark that matches the encoding is not part of the text.
                var preamble = encoding.Preamble;
                return encoding.GetString(bytes.StartsWith(preamble) ? bytes[preamble.Length..] : bytes);
            }
            catch (DecoderFallbackException)
            {
            }
            catch (ArgumentException)
            {
            }
        }

        // Reached only when every candidate failed, including strict windows-1252; this call keeps
        // the default fallback.
        return Encoding.GetEncoding(1252).GetString(bytes);
    }

    private static IEnumerable<string> GetCandidateCharsets(ReadOnlySpan<byte> bytes, string? declaredCharset)
    {
        var candidates = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddCandidate(candidates, seen, DetectBom(bytes));
        AddCandidate(candidates, seen, declaredCharset);

        var scanLength = Math.Min(bytes.Length, MetaScanBytes);
        // Latin-1 maps each byte to one char, so the regex sees the tag's ASCII whatever the real
        // encoding.
        var prefix = Encoding.Latin1.GetString(bytes[..scanLength]);
        var match = CharsetPattern().Match(prefix);
        if (match.Success)
        {
            AddCandidate(candidates, seen, match.Groups["charset"].Value);
        }

        AddCandidate(candidates, seen, "utf-8");
        AddCandidate(candidates, seen, "windows-1252");
        return candidates;
    }

    private static void AddCandidate(List<string> candidates, HashSet<string> seen, string? charset)
    {
        // Spaces and quotes are stripped and names compared case-insensitively, so "UTF-8" and
        // utf-8 count once.
        var normalized = charset?.Trim().Trim('"', '\'');
        if (!string.IsNullOrWhiteSpace(normalized) && seen.Add(normalized))
        {
            candidates.Add(normalized);
        }
    }

    private static string? DetectBom(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith([(byte)0xEF, (byte)0xBB, (byte)0xBF]))
        {
            return "utf-8";
        }

        if (bytes.StartsWith([(byte)0xFF, (byte)0xFE]))
        {
            return "utf-16";
        }

        if (bytes.StartsWith([(byte)0xFE, (byte)0xFF]))
        {
            // .NET's name for big-endian UTF-16.
            return "unicodeFFFE";
        }

        return null;
    }

    [GeneratedRegex(@"charset\s*=\s*[""']?\s*(?<charset>[A-Za-z0-9._-]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex CharsetPattern();
}
