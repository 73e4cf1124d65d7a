/*
 * Holds window state; Default uses NaN for Left and Top, a 360 by 560 size, not topmost.
 */
namespace WELMERO.Core.Models;

public sealed record WindowPreferences(
    bool Topmost,
    double Left,
    double Top,
    double Width,
    double Height,
    bool IsCollapsed = false)
{
    public static WindowPreferences Default { get; } =
        new(false, double.NaN, double.NaN, 360d, 560d);
}
