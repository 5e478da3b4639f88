using System.Text.Json;

namespace OBRANOR.Launcher.Windows.Shell;

/// <summary>The launcher user interface origin.</summary>
/// <remarks>The window loads only pages packaged with the launcher. Their inbound messages are attributed to this fixed HTTPS host.</remarks>
internal static class LauncherUiOrigin
{
    /// <summary>The only origin accepted as a real launcher page.</summary>
    public const string Host = "launcher.r2.invalid";

    /// <summary>The start page at the packaged resources root.</summary>
    public const string StartDocument = "index.html";

    /// <summary>The WebResourceRequested filter matching every packaged resource.</summary>
    public const string RequestFilter = "https://launcher.r2.invalid/*";

    /// <summary>The packaged resources root as its virtual origin URI.</summary>
    public static readonly Uri Root = new("https://launcher.r2.invalid/");

    /// <summary>The launcher start page.</summary>
    public static readonly Uri StartPage = new(Root, StartDocument);

    /// <summary>Whether a source URI text belongs to the launcher origin.</summary>
    /// <param name="uri">The source URI text reported by the browser.</param>
    public static bool Contains(string? uri) => Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && Contains(parsed);

    /// <summary>Whether a source URI belongs to the launcher origin.</summary>
    /// <param name="uri">The source URI reported by the browser.</param>
    public static bool Contains(Uri uri)
    {
        // Only this overload throws on null; the string overload returns false for null or
        // unparsable text instead.
        ArgumentNullException.ThrowIfNull(uri);

        return uri.IsAbsoluteUri
            && uri.Scheme == Uri.UriSchemeHttps
            && string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort
            && uri.UserInfo.Length == 0;
    }
}

/// <summary>Serializes the launcher state sent to the page.</summary>
/// <remarks>Outbound messages use the same envelope as the inbound protocol: a type and a payload. The page's marshaller reads exactly that shape.</remarks>
internal static class LauncherUiOutbound
{
    /// <summary>The serializer of every outbound message: lower camel case names and no null omission.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    /// <summary>Serializes a state snapshot.</summary>
    /// <param name="state">The snapshot to serialize.</param>
    public static string State(LauncherViewState state)
    {
        return Envelope("state", state);
    }

    /// <summary>Serializes a dialog reset command.</summary>
    /// <param name="dialog">The dialog to show.</param>
    public static string Dialog(LauncherViewDialog dialog)
    {
        return Envelope("dialog", dialog);
    }

    /// <summary>Serializes a window reveal command.</summary>
    /// <param name="animate">Whether the page plays its fade-in; false for the first appearance.</param>
    public static string Window(bool animate)
    {
        // Produces {"type":"window","payload":{"animate":false}} for the first appearance.
        return Envelope("window", new { animate });
    }

    /// <summary>The stable javascript code of a launcher stage.</summary>
    public static string StageCode(Application.LauncherStage stage)
    {
        // An enum value outside the listed stages throws rather than sending an unknown code to
        // the page.
        return stage switch
        {
            Application.LauncherStage.Ready => "ready",
            Application.LauncherStage.CheckingClient => "checking-client",
            Application.LauncherStage.PreparingConfiguration => "preparing-configuration",
            Application.LauncherStage.StartingClient => "starting-client",
            Application.LauncherStage.GameRunning => "game-running",
            Application.LauncherStage.GameExited => "game-exited",
            Application.LauncherStage.ReportingCrash => "reporting-crash",
            Application.LauncherStage.Cancelled => "cancelled",
            Application.LauncherStage.Failed => "failed",
            var value => throw new ArgumentOutOfRangeException(nameof(stage), value, null),
        };
    }

    /// <summary>The stable javascript code of a launcher activity.</summary>
    public static string ActivityCode(LauncherActivity activity)
    {
        // Any unlisted activity value throws, so adding an enum member requires a matching code
        // here.
        return activity switch
        {
            LauncherActivity.Starting => "starting",
            LauncherActivity.Idle => "idle",
            LauncherActivity.Maintenance => "maintenance",
            LauncherActivity.Launching => "launching",
            LauncherActivity.Running => "running",
            var value => throw new ArgumentOutOfRangeException(nameof(activity), value, null),
        };
    }

    /// <summary>The javascript name of the account field that carries an error.</summary>
    /// <remarks>An error not tied to a single field yields null.</remarks>
    public static string? AccountErrorField(Authentication.LauncherAccountError error)
    {
        // Errors not listed here, including any added later, fall through to null and are shown as
        // not tied to a field.
        return error switch
        {
            Authentication.LauncherAccountError.MissingLogin
                or Authentication.LauncherAccountError.LoginInvalid => "login",
            Authentication.LauncherAccountError.MissingEmail
                or Authentication.LauncherAccountError.EmailInvalid => "email",
            Authentication.LauncherAccountError.MissingPassword => "password",
            Authentication.LauncherAccountError.CodeInvalid
                or Authentication.LauncherAccountError.CodeExpired => "code",
            _ => null,
        };
    }

    /// <summary>Wraps a payload in the outbound envelope.</summary>
    private static string Envelope(string type, object payload)
    {
        // The anonymous object serializes as {"type": ..., "payload": ...} under camel case, and
        // null payload members stay in the output because nulls are never ignored.
        return JsonSerializer.Serialize(new
        {
            type,
            payload,
        }, Options);
    }
}

/// <summary>The discrete launcher activity.</summary>
internal enum LauncherActivity
{
    /// <summary>The launcher has not yet selected its first presentation.</summary>
    Starting,

    /// <summary>The launcher is ready to launch.</summary>
    Idle,

    /// <summary>The launcher is aligning or aborting maintenance.</summary>
    Maintenance,

    /// <summary>The game is being prepared and starting.</summary>
    Launching,

    /// <summary>The game is running or awaiting its crash report.</summary>
    Running,
}

/// <summary>The pure reducer used by the native shell to derive the view activity.</summary>
internal static class LauncherActivities
{
    /// <summary>Returns the priority-ordered activity for a coherent snapshot of launcher facts.</summary>
    public static LauncherActivity Of(
        bool initialized,
        bool maintenanceRunning,
        bool launching,
        int activeRuns)
    {
        // Priority order: launching wins over running, running over maintenance, and maintenance
        // over idle, regardless of the other flags.
        if (launching)
        {
            return LauncherActivity.Launching;
        }

        // Zero or a negative count both fall through as not running.
        if (activeRuns > 0)
        {
            return LauncherActivity.Running;
        }

        if (maintenanceRunning)
        {
            // Maintenance before initialization reports Starting, so the first presentation is not
            // a maintenance screen.
            return initialized ? LauncherActivity.Maintenance : LauncherActivity.Starting;
        }

        return LauncherActivity.Idle;
    }
}
