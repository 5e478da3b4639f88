/*
 * Holds one public key for update signatures, bound to a purpose and a restricted key id, with its
 * SubjectPublicKeyInfo bytes copied in.
 */
namespace OBRANOR.Launcher.Updates;

/// <summary>One public update-trust key scoped to an exact release purpose.</summary>
public sealed record UpdateTrustKey
{
    public UpdateTrustKey(string purpose, string keyId, byte[] subjectPublicKeyInfo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        // Key ids are 1 to 128 ASCII characters, starting with a letter or digit, then letters,
        // digits, '-', '.' or '_'; 'k1.v2' passes, '.k1' and 'k 1' fail.
        if (keyId.Length > 128 || !char.IsAsciiLetterOrDigit(keyId[0]) || !keyId.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
            throw new ArgumentException("An update trust key id must be a path-safe ASCII identifier.", nameof(keyId));
        ArgumentNullException.ThrowIfNull(subjectPublicKeyInfo);
        if (subjectPublicKeyInfo.Length == 0)
            throw new ArgumentException("An update trust key cannot be empty.", nameof(subjectPublicKeyInfo));
        Purpose = purpose;
        KeyId = keyId;
        // Copied so later changes to the caller's array cannot alter the key; record equality then
        // compares this memory by reference, so equal bytes alone do not make two keys equal.
        SubjectPublicKeyInfo = subjectPublicKeyInfo.ToArray();
    }

    public string Purpose { get; }

    public string KeyId { get; }

    public ReadOnlyMemory<byte> SubjectPublicKeyInfo { get; }
}
