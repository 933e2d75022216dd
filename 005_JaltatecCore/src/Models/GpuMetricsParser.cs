using System;

namespace Jaltatec.Core.Models;

/// <summary>
/// Pure parsing and aggregation logic for GPU performance-counter instance
/// names ("GPU Engine" and "GPU Process Memory"), including matching samples
/// to an adapter by its LUID token.
/// </summary>
public static class GpuMetricsParser
{
    /// <summary>Prefix of a LUID token inside a counter instance name.</summary>
    private const string LuidPrefix = "luid_0x";

    /// <summary>
    /// Matched at the end of the name, ignoring case.
    /// </summary>
    private const string ThreeDEngineSuffix = "_engtype_3D";

    /// <summary>
    /// Formats an adapter LUID (signed high part, unsigned low part) into the
    /// zero-padded <c>luid_0x########_0x########</c> token used in counter
    /// instance names.
    /// </summary>
    public static string FormatLuidToken(int highPart, uint lowPart)
        => FormattableString.Invariant($"luid_0x{(uint)highPart:X8}_0x{lowPart:X8}");

    /// <summary>
    /// True when <paramref name="instanceName"/> ends with "_engtype_3D",
    /// compared case-insensitively.
    /// </summary>
    public static bool Is3DEngineInstance(string instanceName)
        => !string.IsNullOrEmpty(instanceName)
        && instanceName.EndsWith(ThreeDEngineSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Extracts the LUID token (<c>luid_0x########_0x########</c>) embedded in
    /// a counter instance name. The prefix is found case-insensitively, and
    /// the token must be followed by '_' or the end of the name. Returns false
    /// when no valid token is present.
    /// </summary>
    public static bool TryExtractLuid(string instanceName, out string luidToken)
    {
        // Set before any return so every failure leaves an empty token.
        luidToken = string.Empty;
        if (string.IsNullOrEmpty(instanceName))
        {
            return false;
        }

        // Only the first occurrence is checked; if it is malformed the method returns false even
        // when a valid token follows.
        int luidIndex = instanceName.IndexOf(LuidPrefix, StringComparison.OrdinalIgnoreCase);
        if (luidIndex < 0)
        {
            return false;
        }

        // 7 prefix characters + 8 hex + "_0x" (3) + 8 hex = 26 characters.
        int tokenLength = LuidPrefix.Length + 8 + 3 + 8;
        if (luidIndex + tokenLength > instanceName.Length)
        {
            return false;
        }

        ReadOnlySpan<char> candidate = instanceName.AsSpan(luidIndex, tokenLength);
        ReadOnlySpan<char> secondHalf = candidate.Slice(LuidPrefix.Length + 8 + 1);
        // The prefix matched ignoring case and the second "0x" also accepts 'X', so the token
        // keeps whatever casing the name has; callers compare tokens ignoring case.
        if (candidate[LuidPrefix.Length + 8] != '_'
            || secondHalf[0] != '0'
            || (secondHalf[1] != 'x' && secondHalf[1] != 'X')
            || !IsHex8(candidate.Slice(LuidPrefix.Length, 8))
            || !IsHex8(secondHalf.Slice(2)))
        {
            return false;
        }

        // Reject a token that is only a prefix of a longer hex run - the
        // character right after must be a segment separator (or end of string).
        if (luidIndex + tokenLength < instanceName.Length
            && instanceName[luidIndex + tokenLength] != '_')
        {
            return false;
        }

        luidToken = candidate.ToString();
        return true;
    }

    /// <summary>
    /// Sums the values of every 3D-engine instance in
    /// <paramref name="samples"/>, skipping non-finite and negative values.
    /// <paramref name="targetLuidToken"/> filters to one adapter
    /// (case-insensitive); null sums across every adapter.
    /// </summary>
    /// <remarks>
    /// The result is rounded and clamped to 0-100.
    /// </remarks>
    public static int Aggregate3DUsagePercent(
        System.Collections.Generic.IEnumerable<(string Name, double Value)> samples,
        string? targetLuidToken)
    {
        double sum = 0;
        foreach ((string name, double value) in samples)
        {
            // NaN, infinities and negative readings are dropped before summing so one bad sample
            // can't poison the total.
            if (!double.IsFinite(value) || value < 0 || !Is3DEngineInstance(name))
            {
                continue;
            }

            // With a target, names without a parseable token are dropped; with null, every 3D
            // instance of every adapter counts.
            if (targetLuidToken is not null
                && (!TryExtractLuid(name, out string nameToken)
                    || !string.Equals(nameToken, targetLuidToken, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            sum += value;
        }

        // Per-engine readings can add up past 100, for example 60 + 70 = 130, which clamps to 100.
        return (int)Math.Round(Math.Clamp(sum, 0, 100));
    }

    /// <summary>
    /// With a <paramref name="targetLuidToken"/>, sums the dedicated-memory
    /// byte counts of every instance whose LUID token matches it
    /// (case-insensitive). Without one, returns the largest single value.
    /// Returns null when no sample contributes.
    /// </summary>
    /// <remarks>
    /// Non-finite and negative values are skipped; each value is rounded to
    /// whole bytes and converted with saturation.
    /// </remarks>
    public static ulong? AggregateDedicatedMemoryUsedBytes(
        System.Collections.Generic.IEnumerable<(string Name, double Value)> samples,
        string? targetLuidToken)
    {
        // Stays null until a sample contributes, keeping "no data" distinct from 0 bytes.
        ulong? total = null;
        foreach ((string name, double value) in samples)
        {
            if (!double.IsFinite(value) || value < 0)
            {
                continue;
            }

            // Values beyond ulong.MaxValue cap at the maximum instead of overflowing.
            ulong bytes = ulong.CreateSaturating(Math.Round(value));
            if (targetLuidToken is not null)
            {
                if (TryExtractLuid(name, out string nameToken)
                    && string.Equals(nameToken, targetLuidToken, StringComparison.OrdinalIgnoreCase))
                {
                    // Every matching instance adds, so 100 and 200 bytes give 300.
                    total = (total ?? 0ul) + bytes;
                }

                // Unlike 3D usage, instance names are not filtered by engine type here.
                continue;
            }

            // Without a target there is no LUID check and no summing; only the largest single
            // value is kept.
            total = Math.Max(total ?? 0ul, bytes);
        }

        return total;
    }

    /// <summary>
    /// True when <paramref name="span"/> is exactly 8 characters, every one a
    /// hex digit (0-9, a-f, A-F).
    /// </summary>
    private static bool IsHex8(ReadOnlySpan<char> span)
    {
        if (span.Length != 8)
        {
            return false;
        }

        for (int i = 0; i < span.Length; i++)
        {
            // Uri.IsHexDigit accepts 0-9, a-f and A-F.
            if (!Uri.IsHexDigit(span[i]))
            {
                return false;
            }
        }

        return true;
    }
}
