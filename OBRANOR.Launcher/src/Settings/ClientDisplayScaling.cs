using System.Globalization;

namespace OBRANOR.Launcher.Settings;

/// <summary>
/// Virtual launcher canvas constants shared by configuration, mapping and runtime validation.
/// </summary>
public static class ClientCanvas
{
    /// <summary>Minimum virtual launcher width.</summary>
    public const int MinimumWidth = 1024;

    /// <summary>Minimum virtual launcher height.</summary>
    public const int MinimumHeight = 720;

    /// <summary>
    /// Picks the largest exact integer division of native resolution that still satisfies the
    /// launcher's logical minimum, keeping pixel-for-pixel scaling onto the whole display.
    /// </summary>
    public static DisplayResolution Choose(DisplayResolution native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // Starting at the largest divisor that keeps the height at or above the minimum returns
        // the largest exact division first. Example: 3840x2160 gives divisors 3 then 2; 3 yields
        // 1280x720, which is returned.
        for (var divisor = native.Height / MinimumHeight; divisor > 1; divisor -= 1)
        {
            // Both sides must divide exactly so every virtual pixel maps to a whole block of
            // native pixels.
            if (native.Width % divisor == 0 &&
                native.Height % divisor == 0 &&
                native.Width / divisor >= MinimumWidth)
            {
                return new DisplayResolution(native.Width / divisor, native.Height / divisor);
            }
        }
        // Divisor 1 is never tried; when no divisor above 1 fits, the native resolution is used
        // unscaled.
        return native;
    }
}

/// <summary>
/// Closed set of allowed launcher UI scale percentages and pure scaling arithmetic.
/// </summary>
public static class ClientUiScale
{
    /// <summary>Default, no scaling.</summary>
    public const int Percent100 = 100;
    /// <summary>Launcher chrome scaled by one and one half times.</summary>
    public const int Percent150 = 150;
    /// <summary>Launcher chrome scaled twice.</summary>
    public const int Percent200 = 200;
    /// <summary>Launcher chrome scaled three times.</summary>
    public const int Percent300 = 300;

    /// <summary>Allowed percentages in ascending order.</summary>
    public static readonly IReadOnlyList<int> SupportedPercents = [Percent100, Percent150, Percent200, Percent300];

    public static bool IsSupported(int percent) => SupportedPercents.Contains(percent);

    /// <summary>Applies the percentage to a base layout value: round(value * percent / 100).</summary>
    /// <returns>The scaled value; overflow is a checked failure.</returns>
    public static int Scale(int value, int percent)
    {
        Validate(percent);
        // The long intermediate keeps the formula arithmetic exact before the checked Int32 result.
        var scaled = ((long)value * percent) >= 0
            ? checked(((long)value * percent) + 50L) / 100L
            : checked(((long)value * percent) - 50L) / 100L;
        // The long product cannot overflow, but the result can exceed Int32 for large values at
        // 150 percent or more, which throws OverflowException.
        return checked((int)scaled);
    }

    public static void Validate(int percent)
    {
        // Only the four listed percentages pass; values in between, such as 125, are rejected.
        if (!IsSupported(percent))
        {
            throw new ArgumentOutOfRangeException(
                nameof(percent),
                percent,
                "The UI scale must be one of: " + string.Join(", ", SupportedPercents) + " percent.");
        }
    }
}

/// <summary>
/// Display resolution in native display pixels.
/// </summary>
/// <param name="Width">Horizontal size, <see cref="MinimumSide"/> through <see cref="MaximumSide"/>.</param>
/// <param name="Height">Vertical size, <see cref="MinimumSide"/> through <see cref="MaximumSide"/>.</param>
public sealed record DisplayResolution
{
    /// <summary>Smallest accepted side.</summary>
    public const int MinimumSide = 480;

    /// <summary>Largest accepted side (16K).</summary>
    public const int MaximumSide = 16_384;

    public DisplayResolution(int width, int height)
    {
        // The bounds also apply to results of ClientCanvas.Choose, so a division falling below 480
        // on either side throws here.
        if (width is < MinimumSide or > MaximumSide)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, $"Width must be from {MinimumSide} through {MaximumSide}.");
        }
        if (height is < MinimumSide or > MaximumSide)
        {
            throw new ArgumentOutOfRangeException(nameof(height), height, $"Height must be from {MinimumSide} through {MaximumSide}.");
        }

        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }

    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"{Width}x{Height}");
}
