/*
 * Eight-way radial slot picking, spell bar slot checks and input path normalizing, all without
 * state.
 */
using System;

namespace TenthWorld.UI;

/// Pure rules for radial slot picking and input paths.
internal static class RadialRules
{
    static readonly double StepRadians = Math.PI / 4d;
    internal static int Slot(float x, float y, float deadZone)
    {
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y) || x * x + y * y < deadZone * deadZone) return -1;
        double angle = Math.Atan2(x, y);
        // Angles run clockwise from straight up and round to the nearest 45°: up is 0, right is 2,
        // and left gives -2, which wraps to 6.
        return (int)Math.Floor(angle / StepRadians + .5d) is { } slot ? ((slot % 8) + 8) % 8 : -1;
    }
    internal static int FilledSlot(string[] bar, int slot) => bar != null && slot >= 0 && slot < bar.Length && !string.IsNullOrEmpty(bar[slot]) ? slot : -1;
    internal static string NormalizePath(string path) => (path ?? "").Replace("<", "").Replace(">", "").TrimStart('/').ToLowerInvariant();
}
