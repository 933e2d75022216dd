/*
 * Converts volume between integer percentages from 0 to 100 and float scalars from 0 to 1, and
 * maps it to display text and icon names, clamping every input.
 */
namespace Jaltatec.Core.Models;

public sealed record AudioDeviceInfo(
    string Id,
    string Name,
    bool IsDefault);

public static class VolumeScale
{
    public const int MinPercent = 0;
    public const int MaxPercent = 100;

    public static int ClampPercent(int percent) => Math.Clamp(percent, MinPercent, MaxPercent);

    public static float ToScalar(int percent) => ClampPercent(percent) / (float)MaxPercent;

    /// <summary>
    /// NaN maps to 0. Otherwise 0.456 becomes 45.6, which rounds to 46.
    /// </summary>
    public static int ToPercent(float scalar) =>
        float.IsNaN(scalar) ? 0 : ClampPercent((int)Math.Round(scalar * MaxPercent));

    public static string FormatPercent(int percent, bool isMuted) =>
        isMuted ? "Mudo" : $"{ClampPercent(percent)}%";

    public static string GetIcon(int percent, bool isMuted)
    {
        if (isMuted)
        {
            return "VolumeOffIcon";
        }

        var normalized = ClampPercent(percent);
        // Zero maps to the plain icon, 1 to 33 to the low icon, and anything above 33 to the high
        // icon.
        return normalized switch
        {
            <= 0 => "VolumeIcon",
            <= 33 => "VolumeLowIcon",
            <= 66 => "VolumeHighIcon",
            _ => "VolumeHighIcon",
        };
    }
}
