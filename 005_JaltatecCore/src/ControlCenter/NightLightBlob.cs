namespace Jaltatec.Core.ControlCenter;

/// <summary>
/// Parses and edits the CloudStore "bluelightreductionstate" value that holds whether night light
/// is on. The value is a small CloudStore record:
/// bytes 0-3 "43 42 01 00", 4-9 "0A 02 01 00 2A 06", 10-14 the change time as a 5-byte
/// little-endian base-128 number of Unix seconds, 15-17 "2A 2B 0E", 18 the length of the inner
/// record (0x13 off, 0x15 on), 19-22 "43 42 01 00", and, only while night light is on, the two
/// bytes "10 00" at 23-24 before the rest of the inner record.
/// </summary>
public static class NightLightBlob
{
    private const int TimestampOffset = 10;
    private const int TimestampLength = 5;
    private const int InnerLengthOffset = 18;
    private const int EnabledFlagOffset = 23;
    private const byte InnerLengthOff = 0x13;
    private const byte InnerLengthOn = 0x15;
    private static readonly byte[] Header = [0x43, 0x42, 0x01, 0x00];
    private static readonly byte[] EnabledFlag = [0x10, 0x00];

    /// <summary>True when night light is on, false when off, null for a value of another shape.</summary>
    public static bool? TryReadEnabled(byte[] blob)
    {
        if (blob.Length < EnabledFlagOffset + EnabledFlag.Length
            || !blob.AsSpan(0, Header.Length).SequenceEqual(Header)
            || !blob.AsSpan(InnerLengthOffset + 1, Header.Length).SequenceEqual(Header))
        {
            return null;
        }

        return blob[InnerLengthOffset] switch
        {
            InnerLengthOn when blob.AsSpan(EnabledFlagOffset, EnabledFlag.Length).SequenceEqual(EnabledFlag) => true,
            InnerLengthOff => false,
            _ => null,
        };
    }

    /// <summary>
    /// Returns the value with night light switched and a later change time, so Windows applies it;
    /// null (and <paramref name="newState"/> false) when the value cannot be read.
    /// </summary>
    public static byte[]? TryToggle(byte[] blob, out bool newState)
    {
        newState = false;
        if (TryReadEnabled(blob) is not { } enabled
            || ReadTimestamp(blob) is not { } timestamp)
        {
            return null;
        }

        var toggled = enabled
            ? [.. blob[..EnabledFlagOffset], .. blob[(EnabledFlagOffset + EnabledFlag.Length)..]]
            : (byte[])[.. blob[..EnabledFlagOffset], .. EnabledFlag, .. blob[EnabledFlagOffset..]];
        toggled[InnerLengthOffset] = enabled ? InnerLengthOff : InnerLengthOn;
        WriteTimestamp(toggled, Math.Max(timestamp + 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        newState = !enabled;
        return toggled;
    }

    private static long? ReadTimestamp(byte[] blob)
    {
        long value = 0;
        for (var index = 0; index < TimestampLength; index++)
        {
            var current = blob[TimestampOffset + index];
            value |= (long)(current & 0x7F) << (7 * index);
            // Every byte but the last carries the continuation bit.
            var last = index == TimestampLength - 1;
            if (((current & 0x80) != 0) == last)
            {
                return null;
            }
        }

        return value;
    }

    private static void WriteTimestamp(byte[] blob, long value)
    {
        for (var index = 0; index < TimestampLength; index++)
        {
            var part = (byte)((value >> (7 * index)) & 0x7F);
            blob[TimestampOffset + index] = index == TimestampLength - 1 ? part : (byte)(part | 0x80);
        }
    }
}
