namespace OBRANOR.Launcher.Settings;

using System;

/// <summary>Validated display settings for the game client.</summary>
/// <remarks>User-specified resolution and desktop/fullscreen settings for the OpenR2 graphics layer.</remarks>
public sealed record GameDisplaySettings
{
    /// <summary>
    /// Backing fields let the init accessors reject null the same way the constructor does, so a
    /// with-expression cannot produce a record without a resolution.
    /// </summary>
    private readonly bool _borderlessFullscreen;
    private readonly DisplayResolution _resolution;

    /// <summary>Initializes a validated settings record.</summary>
    /// <param name="Resolution">The desired visible client resolution.</param>
    /// <param name="BorderlessFullscreen">Whether borderless fullscreen is used instead of exclusive fullscreen.</param>
    public GameDisplaySettings(DisplayResolution Resolution, bool BorderlessFullscreen)
    {
        _borderlessFullscreen = BorderlessFullscreen;
        // Null is rejected here and again in the init accessor, so both construction paths keep
        // Resolution non-null.
        _resolution = Resolution ?? throw new ArgumentNullException(nameof(Resolution));
    }

    /// <summary>Requests the user's display preference at client start time.</summary>
    public bool BorderlessFullscreen
    {
        get => _borderlessFullscreen;
        init => _borderlessFullscreen = value;
    }

    /// <summary>The visible client resolution.</summary>
    public DisplayResolution Resolution
    {
        get => _resolution;
        // A with-expression passing null throws here instead of leaving a record whose Resolution
        // is null.
        init => _resolution = value ?? throw new ArgumentNullException(nameof(Resolution));
    }

    /// <summary>Maps the desktop/fullscreen switch to the legacy client setting.</summary>
    /// <remarks>OpenR2 interprets <c>WindowMode=&quot;0&quot;</c> as desktop borderless and <c>WindowMode=&quot;1&quot;</c> as exclusive fullscreen.</remarks>
    public string WindowModeValue => BorderlessFullscreen ? "0" : "1";

    /// <summary>Deconstructs the settings into their components.</summary>
    /// <param name="Resolution">The visible client resolution.</param>
    /// <param name="BorderlessFullscreen">Whether borderless fullscreen is used.</param>
    public void Deconstruct(out DisplayResolution Resolution, out bool BorderlessFullscreen)
    {
        // Reads through the properties, so deconstruction always sees the same values the getters
        // expose.
        Resolution = this.Resolution;
        BorderlessFullscreen = this.BorderlessFullscreen;
    }
}
