/*
 * Turns a JSON release envelope into a SignedUpdateRelease whose manifest has passed a signature
 * check. SignedReleaseEnvelope is built once per purpose, keeping only the trust keys whose
 * Purpose matches exactly, indexed by key id. Verify then checks size, exact schema, purpose, key
 * id, base64 and an ECDSA signature over the bytes from BuildSignaturePayload. Only after the
 * signature holds does it decode the payload as strict UTF-8 and pass it to ClientManifest.Parse.
 * LoadAsync reads a file and defers to Verify, and malformed or untrusted envelope data before the
 * manifest parse is reported as InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBRANOR.Launcher.Integrity;

namespace OBRANOR.Launcher.Updates;

/// <summary>
/// Result of a successful Verify: the purpose and key id that were checked, the parsed manifest and
/// the envelope text as received; the init accessors reject blank strings and a null manifest when
/// a property is set through an object initializer or a with expression.
/// </summary>
public sealed record SignedUpdateRelease(
    string Purpose,
    string KeyId,
    ClientManifest Manifest,
    string EnvelopeJson)
{
    public string Purpose
    {
        get;
        init => field = string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException("A release purpose is required.", nameof(value))
            : value;
    } = Purpose;

    public string KeyId
    {
        get;
        init => field = string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException("A release key id is required.", nameof(value))
            : value;
    } = KeyId;

    public ClientManifest Manifest
    {
        get;
        init => field = value ?? throw new ArgumentNullException(nameof(value));
    } = Manifest ?? throw new ArgumentNullException(nameof(Manifest));

    public string EnvelopeJson
    {
        get;
        init => field = string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException("A signed release envelope is required.", nameof(value))
            : value;
    } = EnvelopeJson;
}

/// <summary>
///     Verifies exact-purpose signed release metadata before its manifest is consumed. The signed payload is the verified UTF-8
///     manifest bytes encoded as base64 within a versioned JSON envelope.
/// </summary>
public sealed class SignedReleaseEnvelope
{
    /// <summary>
    /// Emits no BOM and throws on invalid byte sequences instead of substituting U+FFFD, so a
    /// malformed payload fails rather than being altered.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Leads every signed byte sequence, tying signatures to this envelope format and version.
    /// </summary>
    private const string SignatureDomain = "R2-SIGNED-RELEASE-V1\n";
    /// <summary>
    /// A P1363 P-256 signature is r and s as two 32-byte integers concatenated, 64 bytes in all.
    /// </summary>
    private const int P1363SignatureByteLength = 64;
    /// <summary>
    /// 16,777,216 characters, checked on the string before any JSON parsing.
    /// </summary>
    public const int MaximumEnvelopeCharacterLength = 16 * 1024 * 1024;
    /// <summary>
    /// Trusted keys for ExpectedPurpose only, looked up by ordinal key id.
    /// </summary>
    private readonly Dictionary<string, UpdateTrustKey> _keys;

    public string ExpectedPurpose { get; }

    public SignedReleaseEnvelope(string expectedPurpose, IEnumerable<UpdateTrustKey> trustedKeys)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedPurpose);
        ArgumentNullException.ThrowIfNull(trustedKeys);
        ExpectedPurpose = expectedPurpose;
        // Keys for other purposes are dropped, so an envelope can be verified only by a key
        // registered for this exact purpose, and at least one must remain.
        UpdateTrustKey[] purposeKeys = trustedKeys.Where(key => string.Equals(key.Purpose, expectedPurpose,
            StringComparison.Ordinal)).ToArray();
        if (purposeKeys.Length == 0)
            throw new ArgumentException($"No trust key is configured for '{expectedPurpose}'.", nameof(trustedKeys));
        // ToDictionary throws ArgumentException on a repeated key id; it is rewrapped with a
        // message naming the cause.
        try
        {
            _keys = purposeKeys.ToDictionary(static key => key.KeyId, StringComparer.Ordinal);
        }
        catch (ArgumentException exception)
        {
            throw new ArgumentException("Update trust key ids must be unique within a purpose.",
                nameof(trustedKeys), exception);
        }
    }

    /// <summary>Verifies one exact purpose against the caller-supplied key set.</summary>
    public static SignedUpdateRelease Verify(string envelopeJson, string expectedPurpose,
        IEnumerable<UpdateTrustKey> trustedKeys)
        => new SignedReleaseEnvelope(expectedPurpose, trustedKeys).Verify(envelopeJson);

    public SignedUpdateRelease Verify(string envelopeJson)
    {
        ArgumentNullException.ThrowIfNull(envelopeJson);
        // Null is a caller error (ArgumentNullException), while blank text counts as bad data.
        if (string.IsNullOrWhiteSpace(envelopeJson)) throw new InvalidDataException("The signed release envelope is empty.");
        if (envelopeJson.Length > MaximumEnvelopeCharacterLength)
            throw new InvalidDataException("The signed release envelope is too large.");
        EnvelopeDocument document;
        try
        {
            using JsonDocument json = JsonDocument.Parse(envelopeJson);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("The signed release envelope must be a JSON object.");
            // Property names must match exactly and in this order, so a reordered, repeated or
            // extra field fails here even where deserialization alone would accept it.
            string[] expected = ["Purpose", "KeyId", "Payload", "Signature"];
            string[] actual = json.RootElement.EnumerateObject().Select(static property => property.Name).ToArray();
            if (actual.Length != expected.Length || !actual.SequenceEqual(expected, StringComparer.Ordinal))
                throw new InvalidDataException("The signed release envelope schema is not exact.");
            // Parses the text a second time, now into the record, after the structural check on
            // the first parse.
            document = JsonSerializer.Deserialize<EnvelopeDocument>(envelopeJson)
                ?? throw new InvalidDataException("The signed release envelope is empty.");
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException)
        {
            throw new InvalidDataException("The signed release envelope is not readable.", exception);
        }
        // Ordinal comparison, so 'Stable' does not match 'stable'.
        if (!string.Equals(document.Purpose, ExpectedPurpose, StringComparison.Ordinal))
            throw new InvalidDataException("The signed release envelope has the wrong purpose.");
        // JSON null values deserialize to null strings and are rejected here along with empty
        // ones.
        if (string.IsNullOrWhiteSpace(document.KeyId) || string.IsNullOrWhiteSpace(document.Payload) ||
            string.IsNullOrWhiteSpace(document.Signature))
            throw new InvalidDataException("The signed release envelope has missing fields.");
        if (!_keys.TryGetValue(document.KeyId, out UpdateTrustKey? trustedKey))
            throw new InvalidDataException("The signed release envelope uses an unknown key id.");
        byte[] payload;
        byte[] signature;
        try
        {
            payload = Convert.FromBase64String(document.Payload);
            signature = Convert.FromBase64String(document.Signature);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("The signed release envelope contains invalid base64.", exception);
        }
        // Any signature whose decoded length is not exactly 64 bytes is refused before the key is
        // loaded.
        if (signature.Length != P1363SignatureByteLength)
            throw new InvalidDataException("The signed release envelope signature must be P1363 P-256.");
        // Purpose and key id are signed along with the payload; for purpose 'stable', key 'k1' and
        // a 100-byte payload the prefix is 31 bytes, giving 131 signed bytes.
        byte[] signedBytes = BuildSignaturePayload(document.Purpose, document.KeyId, payload);
        using ECDsa key = ECDsa.Create();
        try
        {
            // The whole SubjectPublicKeyInfo must be consumed and the key must be 256-bit, so
            // trailing bytes or a key of another size are refused; the InvalidDataException here
            // is not caught by the CryptographicException handler.
            key.ImportSubjectPublicKeyInfo(trustedKey.SubjectPublicKeyInfo.Span, out int keyBytesRead);
            if (keyBytesRead != trustedKey.SubjectPublicKeyInfo.Length || key.KeySize != 256)
                throw new InvalidDataException("The update trust key is not an exact P-256 public key.");
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException("The update trust key is not readable.", exception);
        }
        // SHA-256 over the signed bytes, with the fixed-field format that matches the 64-byte
        // length check.
        if (!key.VerifyData(signedBytes, signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidDataException("The signed release envelope signature is invalid.");
        string manifestText;
        try
        {
            // Decoded only after the signature verifies, so unsigned bytes never reach the
            // manifest parser.
            manifestText = StrictUtf8.GetString(payload);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("The signed release manifest is not UTF-8.", exception);
        }
        // Keeps the envelope text as received, not a re-serialization.
        return new SignedUpdateRelease(document.Purpose, document.KeyId, ClientManifest.Parse(manifestText),
            envelopeJson);
    }

    public async Task<SignedUpdateRelease> LoadAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path)) throw new FileNotFoundException("The signed release envelope is missing.", path);
        // This limit is on file bytes and avoids reading very large files; Verify then applies its
        // own character limit to the text.
        if (new FileInfo(path).Length > 64L * 1024 * 1024)
            throw new InvalidDataException("The signed release envelope is too large.");
        // ReadAllTextAsync picks the encoding from a byte-order mark and otherwise reads UTF-8.
        string text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        return Verify(text);
    }

    /// <summary>
    /// Layout is the domain line, the purpose line, the key id line, then the raw payload with no
    /// trailing separator; signers must produce the same bytes.
    /// </summary>
    internal static byte[] BuildSignaturePayload(string purpose, string keyId, ReadOnlySpan<byte> payload)
    {
        byte[] prefix = Encoding.UTF8.GetBytes(SignatureDomain + purpose + "\n" + keyId + "\n");
        // checked throws OverflowException instead of wrapping if the total passes int range; the
        // two copies overwrite the whole array, so no uninitialized byte remains.
        byte[] result = GC.AllocateUninitializedArray<byte>(checked(prefix.Length + payload.Length));
        prefix.CopyTo(result, 0);
        payload.CopyTo(result.AsSpan(prefix.Length));
        return result;
    }

    /// <summary>
    /// Disallow makes the serializer reject any property the record lacks, backing the exact-schema
    /// check in Verify.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record EnvelopeDocument(string Purpose, string KeyId, string Payload, string Signature);
}
