/*
 * Builds update-signature verifiers for the client and the launcher from trust keys embedded in
 * the launcher assembly. Each verifier pairs a purpose string with exactly one key. The public key
 * comes from a manifest resource and its key id from assembly metadata. A missing resource or a
 * blank id throws. The key bytes may be PEM text or raw SubjectPublicKeyInfo DER. They are checked
 * to be a 256-bit ECDSA key, then re-exported as DER.
 */
using System.Reflection;
using System.Security.Cryptography;
using OBRANOR.Launcher.Updates;

namespace OBRANOR.Launcher.Windows;

internal static class EmbeddedUpdateTrust
{
    private const string ClientResourceName = "R2.UpdateTrust.Client.spki";
    private const string LauncherResourceName = "R2.UpdateTrust.Launcher.spki";
    private const string ClientKeyIdMetadata = "R2.UpdateTrust.Client.KeyId";
    private const string LauncherKeyIdMetadata = "R2.UpdateTrust.Launcher.KeyId";

    public static SignedReleaseEnvelope CreateClientVerifier() => CreateVerifier("r2.update.client/v1", ClientResourceName, ClientKeyIdMetadata);

    public static SignedReleaseEnvelope CreateLauncherVerifier() => CreateVerifier("r2.update.launcher/v1", LauncherResourceName, LauncherKeyIdMetadata);

    private static SignedReleaseEnvelope CreateVerifier(
        string purpose,
        string resourceName,
        string metadataName)
    {
        var assembly = typeof(EmbeddedUpdateTrust).Assembly;
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("The published launcher has no embedded trust key for '" + purpose + "'.");
        using var content = new MemoryStream();
        stream.CopyTo(content);
        // SingleOrDefault throws if more than one metadata attribute carries this key, and key
        // matching is case-sensitive.
        var keyId = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(attribute => string.Equals(attribute.Key, metadataName, StringComparison.Ordinal))?.Value;
        if (string.IsNullOrWhiteSpace(keyId))
        {
            throw new InvalidOperationException("The published launcher has no trust key id for '" + purpose + "'.");
        }
        return new SignedReleaseEnvelope(
            purpose,
            [new UpdateTrustKey(purpose, keyId, ReadSubjectPublicKeyInfo(content.ToArray()))]);
    }

    private static byte[] ReadSubjectPublicKeyInfo(byte[] input)
    {
        using var key = ECDsa.Create();
        // Input starting with the "-----BEGIN" bytes is parsed as PEM text; anything else is
        // treated as binary DER.
        if (input.AsSpan().StartsWith("-----BEGIN"u8))
        {
            key.ImportFromPem(System.Text.Encoding.UTF8.GetString(input));
        }
        else
        {
            key.ImportSubjectPublicKeyInfo(input, out var read);
            // ImportSubjectPublicKeyInfo reads only the first structure, so extra bytes after it
            // would otherwise be silently ignored.
            if (read != input.Length)
            {
                throw new InvalidDataException("An embedded update trust key contains trailing bytes.");
            }
        }
        if (key.KeySize != 256)
        {
            throw new InvalidDataException("An embedded update trust key must use ECDSA P-256.");
        }
        // Re-exporting yields the same DER encoding whether the resource held PEM or DER.
        return key.ExportSubjectPublicKeyInfo();
    }
}
