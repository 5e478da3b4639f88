using System.Text;
using System.Text.Json;

namespace OBRANOR.Launcher.Windows.Shell;

/// <summary>The bounded launcher user interface inbound codec.</summary>
internal static class LauncherUiInbound
{
    /// <summary>The maximum accepted UTF-16 length of a raw inbound message.</summary>
    public const int MaximumMessageLength = 4096;

    /// <summary>The declared account identifier maximum.</summary>
    public const int MaximumLoginLength = 64;

    /// <summary>The declared password maximum.</summary>
    public const int MaximumPasswordLength = 256;

    /// <summary>The declared registration email maximum, the RFC 5321 mailbox size.</summary>
    public const int MaximumEmailLength = 254;

    /// <summary>The declared length of an account code.</summary>
    public const int CodeLength = 6;

    /// <summary>The message type property name.</summary>
    private const string TypeProperty = "type";

    /// <summary>The message payload property name.</summary>
    private const string PayloadProperty = "payload";

    /// <summary>The closed message vocabulary, exact and case sensitive.</summary>
    private static readonly Dictionary<string, Schema> Schemas = new(StringComparer.Ordinal)
    {
        ["ui-ready"] = Schema.Command(LauncherUiIntentKind.UiReady),
        ["sign-in"] = new(
            LauncherUiIntentKind.SignIn,
            Field.Text("login", MaximumLoginLength),
            Field.Text("password", MaximumPasswordLength),
            Field.Flag("remember")),
        ["remember-changed"] = new(
            LauncherUiIntentKind.RememberChanged,
            Field.Flag("remember")),
        ["sign-out"] = Schema.Command(LauncherUiIntentKind.SignOut),
        ["play"] = Schema.Command(LauncherUiIntentKind.Play),
        ["verify"] = Schema.Command(LauncherUiIntentKind.Verify),
        ["update"] = Schema.Command(LauncherUiIntentKind.Update),
        ["report"] = Schema.Command(LauncherUiIntentKind.Report),
        ["browse-client-directory"] = Schema.Command(LauncherUiIntentKind.BrowseClientDirectory),
        ["open-link"] = new(LauncherUiIntentKind.OpenLink, Field.Text("link", 16)),
        ["window-drag"] = Schema.Command(LauncherUiIntentKind.WindowDrag),
        ["window-minimize"] = Schema.Command(LauncherUiIntentKind.WindowMinimize),
        ["window-close"] = Schema.Command(LauncherUiIntentKind.WindowClose),
        ["show-screen"] = new(LauncherUiIntentKind.ShowScreen, Field.Text("screen", 16)),
        ["register"] = new(
            LauncherUiIntentKind.Register,
            Field.Text("login", MaximumLoginLength),
            Field.Text("email", MaximumEmailLength),
            Field.Text("password", MaximumPasswordLength)),
        ["register-confirm"] = new(LauncherUiIntentKind.ConfirmRegistration, Field.Text("code", CodeLength)),
        ["register-resend"] = Schema.Command(LauncherUiIntentKind.ResendRegistrationCode),
        ["recovery"] = new(LauncherUiIntentKind.StartRecovery, Field.Text("email", MaximumEmailLength)),
        ["recovery-resend"] = Schema.Command(LauncherUiIntentKind.ResendRecoveryCode),
        ["recovery-confirm"] = new(
            LauncherUiIntentKind.CompleteRecovery,
            Field.Text("code", CodeLength),
            Field.Text("password", MaximumPasswordLength)),
    };

    /// <summary>The account screens accepted by the show-screen message.</summary>
    private static readonly Dictionary<string, LauncherUiAccountScreen> AccountScreens = new(StringComparer.Ordinal)
    {
        ["sign-in"] = LauncherUiAccountScreen.SignIn,
        ["register"] = LauncherUiAccountScreen.Register,
        ["recovery"] = LauncherUiAccountScreen.Recovery,
    };

    /// <summary>The external links accepted by the open-link message.</summary>
    private static readonly Dictionary<string, LauncherUiLink> Links = new(StringComparer.Ordinal)
    {
        ["forum"] = LauncherUiLink.Forum,
        ["wiki"] = LauncherUiLink.Wiki,
    };

    /// <summary>Parses one inbound message against its source and the declared schema.</summary>
    /// <param name="source">The raw source URI text reported by the channel.</param>
    /// <param name="message">The raw UTF-16 JSON message.</param>
    public static LauncherUiInboundResult Parse(string? source, string? message)
    {
        // The origin check runs before any size or JSON work, so foreign messages are never
        // parsed.
        if (!LauncherUiOrigin.Contains(source))
        {
            return LauncherUiInboundResult.Rejected(LauncherUiRejection.ForeignSource);
        }

        // An empty or oversized message is rejected before parsing; the limit counts UTF-16
        // characters, not bytes.
        if (string.IsNullOrEmpty(message) || message.Length > MaximumMessageLength)
        {
            return LauncherUiInboundResult.Rejected(LauncherUiRejection.Malformed);
        }

        JsonDocument document;
        try
        {
            // Depth 4 allows the root and payload objects with scalar fields; deeper nesting
            // throws and is reported as malformed.
            document = JsonDocument.Parse(message, new JsonDocumentOptions { MaxDepth = 4 });
        }
        catch (JsonException)
        {
            return LauncherUiInboundResult.Rejected(LauncherUiRejection.Malformed);
        }

        using (document)
        {
            var root = document.RootElement;
            // The root must have exactly type and payload, type a string and payload an object,
            // even for payload-less commands.
            if (!HasExactly(root, [TypeProperty, PayloadProperty])
                || root.GetProperty(TypeProperty).ValueKind != JsonValueKind.String
                || root.GetProperty(PayloadProperty).ValueKind != JsonValueKind.Object)
            {
                return LauncherUiInboundResult.Rejected(LauncherUiRejection.Malformed);
            }

            // The non-null assertion holds because the value kind was just checked to be a string.
            var type = root.GetProperty(TypeProperty).GetString()!;
            if (!Schemas.TryGetValue(type, out var schema))
            {
                return LauncherUiInboundResult.Rejected(LauncherUiRejection.UnknownType);
            }

            var payload = root.GetProperty(PayloadProperty);
            // Field checks run before the exact-name check, so a missing or mistyped field and an
            // extra property both end as an invalid payload.
            var intent = schema.Fields.All(field => field.Accepts(payload))
                && HasExactly(payload, [.. schema.Fields.Select(f => f.Name)])
                    ? Build(schema.Kind, payload)
                    : null;
            // A null intent from Build, such as an unknown link or screen, is reported as an
            // invalid payload with its type.
            return intent is null
                ? LauncherUiInboundResult.Rejected(LauncherUiRejection.InvalidPayload, type)
                : LauncherUiInboundResult.Accepted(intent);
        }
    }

    /// <summary>Builds the typed intent of one accepted schema kind from a checked payload.</summary>
    private static LauncherUiIntent? Build(LauncherUiIntentKind kind, JsonElement payload)
    {
        // Enum-valued and code fields are resolved here; an unmatched value yields null instead of
        // throwing.
        return kind switch
        {
            LauncherUiIntentKind.SignIn => new LauncherUiIntent.SignIn(
                payload.GetProperty("login").GetString()!,
                payload.GetProperty("password").GetString()!,
                payload.GetProperty("remember").GetBoolean()),
            LauncherUiIntentKind.RememberChanged => new LauncherUiIntent.RememberChanged(
                payload.GetProperty("remember").GetBoolean()),
            LauncherUiIntentKind.OpenLink => Links.TryGetValue(payload.GetProperty("link").GetString()!, out var link)
                ? new LauncherUiIntent.OpenLink(link)
                : null,
            LauncherUiIntentKind.ShowScreen => AccountScreens.TryGetValue(
                    payload.GetProperty("screen").GetString()!,
                    out var screen)
                ? new LauncherUiIntent.ShowScreen(screen)
                : null,
            LauncherUiIntentKind.Register => new LauncherUiIntent.Register(
                payload.GetProperty("login").GetString()!,
                payload.GetProperty("email").GetString()!,
                payload.GetProperty("password").GetString()!),
            LauncherUiIntentKind.ConfirmRegistration => CodeOf(payload) is { } registration
                ? new LauncherUiIntent.ConfirmRegistration(registration)
                : null,
            LauncherUiIntentKind.StartRecovery => new LauncherUiIntent.StartRecovery(
                payload.GetProperty("email").GetString()!),
            LauncherUiIntentKind.CompleteRecovery => CodeOf(payload) is { } recovery
                ? new LauncherUiIntent.CompleteRecovery(recovery, payload.GetProperty("password").GetString()!)
                : null,
            var other => new LauncherUiIntent.Command(other),
        };
    }

    /// <summary>The 6-digit ASCII code of a payload, or null when it is not exactly that shape.</summary>
    private static string? CodeOf(JsonElement payload)
    {
        // Length was bounded to 6 by the schema, but shorter strings and non-digits are only
        // excluded here; "12345a" and "123" both yield null.
        var value = payload.GetProperty("code").GetString()!;
        return value.Length == CodeLength && value.All(char.IsAsciiDigit) ? value : null;
    }

    /// <summary>Whether an object carries exactly the given property names, each once.</summary>
    private static bool HasExactly(JsonElement element, string[] names)
    {
        // Non-objects fail, so a command payload must be {}.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // An unexpected or duplicated property name fails at once; JSON allows duplicates, so
            // without this a later value could shadow the checked one.
            if (Array.IndexOf(names, property.Name) < 0 || !seen.Add(property.Name))
            {
                return false;
            }
        }

        // Together with the loop this requires every name to appear; names [a,b] with only a
        // present return false.
        return seen.Count == names.Length;
    }

    /// <summary>The declared schema of one message type.</summary>
    private sealed record Schema(LauncherUiIntentKind Kind, params Field[] Fields)
    {
        /// <summary>A payload-less schema: the message carries an empty payload object.</summary>
        public static Schema Command(LauncherUiIntentKind kind) => new(kind, []);
    }

    /// <summary>One declared payload property.</summary>
    private sealed record Field(string Name, JsonValueKind Kind, int MaximumLength)
    {
        /// <summary>A string property of at most a declared character count.</summary>
        public static Field Text(string name, int maximumLength) => new(name, JsonValueKind.String, maximumLength);

        /// <summary>A boolean property.</summary>
        public static Field Flag(string name) => new(name, JsonValueKind.True, 0);

        /// <summary>Whether a payload carries this property with an acceptable value.</summary>
        /// <remarks>Booleans accept both JSON tokens at this step; the kind-specific builder reads the value with the matching accessor.</remarks>
        public bool Accepts(JsonElement payload)
        {
            if (!payload.TryGetProperty(Name, out var value))
            {
                return false;
            }

            // Boolean fields ignore MaximumLength, which is set to 0 for them.
            return Kind == JsonValueKind.String
                ? value.ValueKind == JsonValueKind.String && value.GetString()!.Length <= MaximumLength
                : value.ValueKind is JsonValueKind.True or JsonValueKind.False;
        }
    }
}
