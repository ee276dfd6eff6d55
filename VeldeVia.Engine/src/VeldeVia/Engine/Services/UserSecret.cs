using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Per-user protection for a value held on disk: a server token, a device ID, the resolved rendezvous
/// address. v3.3.12 keeps these in settings.json in plain text, which is recoverable by anything that can
/// read the file.
///
/// Values are encrypted with DPAPI in the current-user scope: another Windows account, or a copied
/// profile, cannot decrypt them.
/// </summary>
public static class UserSecret
{
    /// <summary>
    /// v3.4.0 used this entropy. It is kept as a fallback when decrypting, so a value written by 3.4.0
    /// can still be read after an upgrade.
    /// </summary>
    static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("ScreenShare/user-secret/v1");

    /// <summary>The entropy used for every value encrypted now, and tried first when decrypting.</summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VeldeVia/user-secret/v1");

    /// <summary>Marks a stored value as ours, so the loader can tell ciphertext from a v3.3.12 plain value.</summary>
    public const string Marker = "dpapi:v1:";

    /// <summary>
    /// Encrypts a value for storage. Returns the value unchanged when it is empty or already protected,
    /// so protect-on-save is a no-op against a value that was loaded protected.
    /// </summary>
    public static string? Protect(string? plaintext, ILogger? logger = null, string? what = null)
    {
        // A value that already carries the marker is returned as is, so saving a value loaded
        // still protected does not wrap it a second time.
        if (string.IsNullOrEmpty(plaintext) || IsProtected(plaintext)) return plaintext;
        try
        {
            // Current-user scope ties the ciphertext to this Windows account; the stored form is
            // Marker followed by base64.
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser);
            return Marker + Convert.ToBase64String(cipher);
        }
        catch (Exception ex)
        {
            // Saving in plain text is the v3.3.12 behaviour; a DPAPI failure must not stop settings being saved.
            logger?.LogWarning(ex, "Could not encrypt {What} for storage - it is being written in plain text, as it was before 3.3.14. Anything that can read the settings file can read it.", what ?? "a stored secret");
            // Returning the plain value keeps the save working; because it has no marker, the next
            // save tries to encrypt it again.
            return plaintext;
        }
    }

    /// <summary>
    /// Restores a stored value. A value without the marker is returned unchanged and flagged for the next
    /// save to encrypt, so an existing v3.3.12 settings file keeps working. A decrypt failure returns null
    /// rather than handing ciphertext to the caller as though it were a usable credential.
    /// </summary>
    public static string? Unprotect(string? stored, ILogger? logger = null, string? what = null)
    {
        // Null and empty come back unchanged, so "not set" stays distinct from the null returned
        // on a failed decrypt.
        if (string.IsNullOrEmpty(stored)) return stored;
        if (!IsProtected(stored))
        {
            logger?.LogInformation("{What} was stored in plain text; it will be encrypted the next time settings are saved.", what ?? "A stored secret");
            return stored;
        }
        try
        {
            // A marked value whose tail is not valid base64 throws here and ends in the outer
            // catch, so it returns null.
            byte[] cipher = Convert.FromBase64String(stored[Marker.Length..]);
            byte[] plain;
            try
            {
                // The current entropy is tried first; only a CryptographicException moves on to
                // the older one.
                plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // v3.4.0 test/shared builds used this older entropy. Preserve them instead of forcing a
                // sign-in immediately after the in-place upgrade.
                plain = ProtectedData.Unprotect(cipher, LegacyEntropy, DataProtectionScope.CurrentUser);
            }
            // If the legacy attempt also fails, its exception reaches the outer catch rather than
            // this line.
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            // The realistic cause is a value encrypted for another Windows account: a copied profile, a
            // roamed profile, or a restored backup. Say which - v3.3.13 reset the password box with no
            // explanation, which reads as data loss rather than as "sign in again".
            logger?.LogWarning(ex, "{What} is encrypted for a different Windows account and cannot be read here, so it is being treated as not set. This is expected when a user profile has been copied, restored from a backup or roamed to another machine - set it again on this machine.", what ?? "A stored secret");
            return null;
        }
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, so a plain value that happens to begin with the
    /// marker is taken as ciphertext.
    /// </summary>
    public static bool IsProtected(string? value) =>
        !string.IsNullOrEmpty(value) && value!.StartsWith(Marker, StringComparison.Ordinal);
}
