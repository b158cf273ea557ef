/*
 * Converts the raw bytes of legacy database text fields to strings and back, trying a fixed series
 * of encodings and accepting a result only when it converts back to the same bytes and passes
 * readability checks. Decode walks OrderedKinds and calls TryDecodeAs for each kind until one
 * succeeds; if none does, it returns the placeholder marked untrusted. InferEncoding applies the
 * same test to a batch of samples to choose one kind for all of them. Encode is the write path: it
 * resolves an Unknown kind from the existing bytes, encodes, decodes the result again and throws
 * GdbEditException unless the text comes back unchanged, and CanEncode runs Encode as a dry check.
 * The static constructor registers the code-page provider before any encoding is looked up.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace GdbSchemaParser;

/// <summary>
/// Result of one decode: the text, the kind that produced it, whether it can be trusted, and the
/// original bytes, kept so that a later Encode can copy their layout.
/// </summary>
internal readonly struct MdbTextDecodeResult
{
    public MdbTextDecodeResult(string text, MdbTextEncodingKind kind, bool trusted, byte[] rawBytes)
    {
        Text = text;
        Kind = kind;
        Trusted = trusted;
        RawBytes = rawBytes;
    }

    public string Text { get; }
    public MdbTextEncodingKind Kind { get; }
    public bool Trusted { get; }
    public byte[] RawBytes { get; }
}

internal static class MdbTextCodec
{
    /// <summary>
    /// Returned as Text, with Trusted false and Kind Unknown, when no encoding passes; callers show
    /// it in place of text that may be garbled.
    /// </summary>
    public const string UndecodablePlaceholder = "[不可安全解码文本]";

    /// <summary>
    /// Runs before the first call to any member, so that GB18030 and code page 936 can be found by
    /// the encoding getters below.
    /// </summary>
    static MdbTextCodec()
    {
        TryRegisterCodePageProvider();
    }

    /// <summary>
    /// Returns the first kind in OrderedKinds whose decode passes TryDecodeAs. Passing a
    /// preferredKind, such as a column's inferred kind, moves that kind to the front of the list.
    /// </summary>
    public static MdbTextDecodeResult Decode(byte[] rawBytes, MdbTextEncodingKind preferredKind = MdbTextEncodingKind.Unknown)
    {
        rawBytes ??= Array.Empty<byte>();
        // Null, empty and all-zero input counts as an empty string that can be trusted, with no
        // kind; Encode therefore refuses such bytes when it has to infer a kind from them.
        if (IsAllNulls(rawBytes))
        {
            return new MdbTextDecodeResult(string.Empty, MdbTextEncodingKind.Unknown, true, rawBytes);
        }

        foreach (var kind in OrderedKinds(preferredKind))
        {
            if (TryDecodeAs(rawBytes, kind, out var text))
            {
                return new MdbTextDecodeResult(text ?? string.Empty, kind, true, rawBytes);
            }
        }

        return new MdbTextDecodeResult(UndecodablePlaceholder, MdbTextEncodingKind.Unknown, false, rawBytes);
    }

    public static MdbTextEncodingKind InferEncoding(IEnumerable<byte[]> samples)
    {
        // Only the first 64 samples that are not empty are tested, which bounds the cost on large
        // tables. One sample that fails rules out a kind for the whole batch.
        var candidates = samples
            .Where(sample => sample.Length > 0 && !IsAllNulls(sample))
            .Take(64)
            .ToList();
        if (candidates.Count == 0)
        {
            return MdbTextEncodingKind.Unknown;
        }

        // The first kind in the fixed order that decodes every candidate wins, so ambiguous bytes
        // such as plain ASCII resolve to the earliest kind that accepts them.
        foreach (var kind in OrderedKinds(MdbTextEncodingKind.Unknown))
        {
            var decoded = 0;
            var failed = false;
            foreach (var sample in candidates)
            {
                if (!TryDecodeAs(sample, kind, out _))
                {
                    failed = true;
                    break;
                }

                decoded++;
            }

            if (!failed && decoded > 0)
            {
                return kind;
            }
        }

        return MdbTextEncodingKind.Unknown;
    }

    /// <summary>
    /// Tries the write without storing anything: the encoded length or the exception message is
    /// returned through the out parameters, and every failure, including an inference failure,
    /// becomes false.
    /// </summary>
    public static bool CanEncode(MdbTextEncodingKind kind, string value, byte[]? existingRawBytes, out int encodedLength, out string? error)
    {
        encodedLength = 0;
        error = null;
        try
        {
            encodedLength = Encode(kind, existingRawBytes ?? Array.Empty<byte>(), value, "预检").Length;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// fieldName is used only in the exception messages.
    /// </summary>
    public static byte[] Encode(MdbTextEncodingKind kind, byte[] existingRawBytes, string value, string fieldName)
    {
        if (kind == MdbTextEncodingKind.Unknown)
        {
            // An Unknown kind is inferred from the bytes currently stored, so the new text is
            // written in the same encoding as the old.
            var inferred = Decode(existingRawBytes, MdbTextEncodingKind.Unknown);
            if (!inferred.Trusted || inferred.Kind == MdbTextEncodingKind.Unknown)
            {
                throw new GdbEditException($"MDB 字段 [{fieldName}] 的原始文本编码无法可靠识别，已拒绝写回以避免产生乱码。");
            }

            kind = inferred.Kind;
        }

        var encoded = kind switch
        {
            MdbTextEncodingKind.JetCompressedUnicode => EncodeJetCompressedUnicode(value),
            MdbTextEncodingKind.Utf16Le => EncodeUtf16LikeExisting(existingRawBytes, value),
            MdbTextEncodingKind.DatabaseCodePage => DatabaseCodePageEncoding().GetBytes(value),
            MdbTextEncodingKind.Gb18030 => Gb18030Encoding().GetBytes(value),
            MdbTextEncodingKind.Utf8 => StrictUtf8().GetBytes(value),
            _ => throw new GdbEditException($"MDB 字段 [{fieldName}] 的文本编码不可写回。"),
        };

        // The round trip runs the same checks as reading. For example, a value with a trailing
        // '\0' or a U+FFFD decodes to different or unsafe text, so the write is refused instead of
        // storing text that later reads as the placeholder.
        if (!TryDecodeAs(encoded, kind, out var roundTrip) || !string.Equals(roundTrip, value, StringComparison.Ordinal))
        {
            throw new GdbEditException($"MDB 字段 [{fieldName}] 的新文本不能按原编码无损写回。");
        }

        return encoded;
    }

    /// <summary>
    /// Example: with preferredKind Gb18030 the order is Gb18030, JetCompressedUnicode, Utf16Le,
    /// DatabaseCodePage, Utf8; the preferred kind is never yielded twice.
    /// </summary>
    private static IEnumerable<MdbTextEncodingKind> OrderedKinds(MdbTextEncodingKind preferredKind)
    {
        if (preferredKind != MdbTextEncodingKind.Unknown)
        {
            yield return preferredKind;
        }

        foreach (var kind in new[]
                 {
                     MdbTextEncodingKind.JetCompressedUnicode,
                     MdbTextEncodingKind.Utf16Le,
                     MdbTextEncodingKind.DatabaseCodePage,
                     MdbTextEncodingKind.Gb18030,
                     MdbTextEncodingKind.Utf8,
                 })
        {
            if (kind != preferredKind)
            {
                yield return kind;
            }
        }
    }

    private static bool TryDecodeAs(byte[] rawBytes, MdbTextEncodingKind kind, out string? text)
    {
        text = null;
        // Every kind except Utf16Le decodes the bytes with trailing zeros removed.
        var trimmed = TrimTrailingNulls(rawBytes);
        try
        {
            switch (kind)
            {
                case MdbTextEncodingKind.JetCompressedUnicode:
                    if (!TryDecodeJetCompressedUnicode(trimmed, out text))
                    {
                        return false;
                    }
                    break;
                case MdbTextEncodingKind.Utf16Le:
                    // Uses the untrimmed bytes, because a trailing zero can be the high byte of
                    // the last UTF-16 code unit: "A" is 41 00, and trimming would leave an odd
                    // length that is rejected.
                    if (!TryDecodeUtf16Le(rawBytes, out text))
                    {
                        return false;
                    }
                    break;
                case MdbTextEncodingKind.DatabaseCodePage:
                    text = DatabaseCodePageEncoding().GetString(trimmed).TrimEnd('\0');
                    // A single-byte or multibyte code page can decode almost any bytes, so only an
                    // exact re-encode to the same bytes counts as success.
                    if (!RoundTrips(trimmed, text, DatabaseCodePageEncoding()))
                    {
                        return false;
                    }
                    break;
                case MdbTextEncodingKind.Gb18030:
                    text = Gb18030Encoding().GetString(trimmed).TrimEnd('\0');
                    if (!RoundTrips(trimmed, text, Gb18030Encoding()))
                    {
                        return false;
                    }
                    break;
                case MdbTextEncodingKind.Utf8:
                    text = StrictUtf8().GetString(trimmed).TrimEnd('\0');
                    if (!RoundTrips(trimmed, text, StrictUtf8()))
                    {
                        return false;
                    }
                    break;
                default:
                    return false;
            }
        }
        catch
        {
            text = null;
            return false;
        }

        // Every kind that decodes must still pass the readability test.
        return IsSafeText(text);
    }

    /// <summary>
    /// Zero bytes switch between one-byte characters and two-byte little-endian characters,
    /// starting in one-byte mode. Example: FF FE 41 00 2D 4E gives 'A', then the toggle, then
    /// U+4E2D.
    /// </summary>
    private static bool TryDecodeJetCompressedUnicode(byte[] bytes, out string? text)
    {
        text = null;
        if (bytes.Length == 0)
        {
            return false;
        }

        var sb = new StringBuilder();
        var compressed = true;
        var index = 0;
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            index = 2;
        }
        else if (!bytes.Any(b => b == 0))
        {
            return false;
        }

        while (index < bytes.Length)
        {
            if (bytes[index] == 0)
            {
                compressed = !compressed;
                index++;
                continue;
            }

            if (compressed)
            {
                sb.Append((char)bytes[index]);
                index++;
            }
            else
            {
                // A two-byte character cut off at the end of the data makes the whole decode fail.
                if (index + 1 >= bytes.Length)
                {
                    return false;
                }

                sb.Append((char)(bytes[index] | (bytes[index + 1] << 8)));
                index += 2;
            }
        }

        text = sb.ToString();
        return true;
    }

    private static bool TryDecodeUtf16Le(byte[] bytes, out string? text)
    {
        text = null;
        // A leading FF FE is skipped. What remains must be an even number of bytes, and at least
        // two.
        var offset = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE ? 2 : 0;
        var byteLength = bytes.Length - offset;
        if (byteLength < 2 || (byteLength & 1) != 0)
        {
            return false;
        }

        text = Encoding.Unicode.GetString(bytes, offset, byteLength).TrimEnd('\0');
        // The bytes are accepted if either their byte pattern or the decoded characters look like
        // real text.
        return LooksLikeUtf16Le(bytes, offset, byteLength) || LooksLikeReadableUtf16Text(text);
    }

    private static bool RoundTrips(byte[] trimmedBytes, string text, Encoding encoding)
    {
        return encoding.GetBytes(text).SequenceEqual(trimmedBytes);
    }

    /// <summary>
    /// Rejects replacement characters, lone surrogate halves, and control characters other than
    /// whitespace. Empty text passes, because readable &gt; 0 || suspicious == 0 holds when both
    /// counts are zero.
    /// </summary>
    private static bool IsSafeText(string? text)
    {
        if (text == null)
        {
            return false;
        }

        if (LooksLikeKnownMojibake(text))
        {
            return false;
        }

        if (HasLoneSurrogate(text))
        {
            return false;
        }

        var readable = 0;
        var suspicious = 0;
        foreach (var ch in text)
        {
            if (ch == '\uFFFD' ||
                (char.IsControl(ch) && !char.IsWhiteSpace(ch)))
            {
                return false;
            }

            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (IsCjk(ch) ||
                char.IsSurrogate(ch) ||
                char.IsLetterOrDigit(ch) ||
                char.IsWhiteSpace(ch) ||
                category == UnicodeCategory.DecimalDigitNumber ||
                category is >= UnicodeCategory.ConnectorPunctuation and <= UnicodeCategory.ModifierSymbol)
            {
                readable++;
            }
            else
            {
                suspicious++;
            }
        }

        return readable > 0 || suspicious == 0;
    }

    private static bool HasLoneSurrogate(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                i++;
                continue;
            }

            if (char.IsSurrogate(text[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fixed fragments that mark text as garbled; a match rejects the decode no matter what the
    /// other checks say.
    /// </summary>
    private static bool LooksLikeKnownMojibake(string text)
    {
        return text.Contains("锟", StringComparison.Ordinal) ||
               text.Contains("鏃", StringComparison.Ordinal) ||
               text.Contains("涔", StringComparison.Ordinal) ||
               text.Contains("€", StringComparison.Ordinal) ||
               text.Contains("u0W", StringComparison.Ordinal) ||
               text.Contains("(u0", StringComparison.Ordinal) ||
               text.Contains("\\OO", StringComparison.Ordinal);
    }

    /// <summary>
    /// A leading FF FE is written only if the existing value had one, so the stored value keeps its
    /// old layout.
    /// </summary>
    private static byte[] EncodeUtf16LikeExisting(byte[] existingRawBytes, string value)
    {
        var utf16 = Encoding.Unicode.GetBytes(value);
        if (existingRawBytes.Length >= 2 && existingRawBytes[0] == 0xFF && existingRawBytes[1] == 0xFE)
        {
            var withBom = new byte[utf16.Length + 2];
            withBom[0] = 0xFF;
            withBom[1] = 0xFE;
            Array.Copy(utf16, 0, withBom, 2, utf16.Length);
            return withBom;
        }

        return utf16;
    }

    /// <summary>
    /// Always writes the FF FE marker, then switches mode with a zero byte. Example: "A中" becomes
    /// FF FE 41 00 2D 4E. Characters above 255, and '\0', are written as two bytes.
    /// </summary>
    private static byte[] EncodeJetCompressedUnicode(string value)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(0xFF);
        ms.WriteByte(0xFE);
        var compressed = true;
        foreach (var ch in value)
        {
            if (ch <= 255 && ch != '\0')
            {
                if (!compressed)
                {
                    ms.WriteByte(0x00);
                    compressed = true;
                }

                ms.WriteByte((byte)ch);
            }
            else
            {
                if (compressed)
                {
                    ms.WriteByte(0x00);
                    compressed = false;
                }

                ms.WriteByte((byte)(ch & 0xFF));
                ms.WriteByte((byte)(ch >> 8));
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Judges the high byte of each code unit. Example: 41 00 42 00 gives chars 2 and zeroHigh 2,
    /// which is at least Math.Max(2, 1), so it passes.
    /// </summary>
    private static bool LooksLikeUtf16Le(byte[] bytes, int offset, int length)
    {
        var chars = length / 2;
        var zeroHigh = 0;
        var asciiLow = 0;
        var cjk = 0;
        var controlish = 0;
        for (var i = 0; i < chars; i++)
        {
            var low = bytes[offset + i * 2];
            var high = bytes[offset + i * 2 + 1];
            if (high == 0)
            {
                zeroHigh++;
            }

            if (high == 0 && low is >= 0x20 and <= 0x7E)
            {
                asciiLow++;
            }

            // A high byte from 0x34 to 0x9F is counted as CJK, and any other high byte from 0x20 to
            // 0x7E as controlish; the CJK test passes only when at least half the units are CJK and
            // fewer than a third are controlish.
            if (high is >= 0x34 and <= 0x9F)
            {
                cjk++;
            }

            else if (high is >= 0x20 and <= 0x7E)
            {
                controlish++;
            }
        }

        return zeroHigh >= Math.Max(2, chars / 2) || asciiLow == chars || (chars >= 2 && cjk >= Math.Max(1, chars / 2) && controlish < chars / 3);
    }

    /// <summary>
    /// Every character must be CJK, an ASCII letter, a digit, an underscore, whitespace or
    /// punctuation, and there must be at least one CJK character or at least Math.Max(2, length /
    /// 2) of the letters, digits and underscores. Example: "ab" passes, but "a" does not.
    /// </summary>
    private static bool LooksLikeReadableUtf16Text(string text)
    {
        if (string.IsNullOrEmpty(text) || LooksLikeKnownMojibake(text))
        {
            return false;
        }

        var cjk = 0;
        var alnum = 0;
        var whitespace = 0;
        foreach (var ch in text)
        {
            if (IsCjk(ch))
            {
                cjk++;
            }
            else if (ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' || char.IsDigit(ch) || ch == '_')
            {
                alnum++;
            }
            else if (char.IsWhiteSpace(ch))
            {
                whitespace++;
            }
            else
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category is >= UnicodeCategory.ConnectorPunctuation and <= UnicodeCategory.OtherPunctuation)
                {
                    // Punctuation is counted together with whitespace, so it adds to the total but
                    // not to the CJK or letter counts.
                    whitespace++;
                }
                else
                {
                    return false;
                }
            }
        }

        return cjk + alnum + whitespace == text.Length && (cjk >= 1 || alnum >= Math.Max(2, text.Length / 2));
    }

    private static bool IsCjk(char ch)
    {
        return ch is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF';
    }

    /// <summary>
    /// Returns the same array when nothing is trimmed, and otherwise a shorter copy.
    /// </summary>
    private static byte[] TrimTrailingNulls(byte[] bytes)
    {
        var length = bytes.Length;
        while (length > 0 && bytes[length - 1] == 0)
        {
            length--;
        }

        if (length == bytes.Length)
        {
            return bytes;
        }

        var result = new byte[length];
        Array.Copy(bytes, result, length);
        return result;
    }

    private static bool IsAllNulls(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return true;
        }

        foreach (var b in bytes)
        {
            if (b != 0)
            {
                return false;
            }
        }

        return true;
    }

    private static Encoding StrictUtf8()
    {
        // throwOnInvalid is true, so bad UTF-8 throws inside TryDecodeAs and is not replaced with
        // U+FFFD.
        return new UTF8Encoding(false, true);
    }

    /// <summary>
    /// Falls back from code page 0 to 936 and then to UTF-8; whichever encoding results, the
    /// round-trip check in TryDecodeAs still applies.
    /// </summary>
    private static Encoding DatabaseCodePageEncoding()
    {
        try
        {
            return Encoding.GetEncoding(0);
        }
        catch
        {
            try
            {
                return Encoding.GetEncoding(936);
            }
            catch
            {
                return Encoding.UTF8;
            }
        }
    }

    private static Encoding Gb18030Encoding()
    {
        try
        {
            return Encoding.GetEncoding("GB18030");
        }
        catch
        {
            try
            {
                return Encoding.GetEncoding(936);
            }
            catch
            {
                return Encoding.UTF8;
            }
        }
    }

    /// <summary>
    /// Loads the provider by reflection and swallows every failure, so a missing assembly only
    /// leaves the fallback encodings in use.
    /// </summary>
    private static void TryRegisterCodePageProvider()
    {
        try
        {
            try
            {
                Assembly.Load("System.Text.Encoding.CodePages");
            }
            catch
            {
            }

            var providerType = Type.GetType("System.Text.CodePagesEncodingProvider, System.Text.Encoding.CodePages");
            var instance = providerType?.GetProperty("Instance")?.GetValue(null);
            if (instance is EncodingProvider provider)
            {
                Encoding.RegisterProvider(provider);
            }
        }
        catch
        {
        }
    }
}
