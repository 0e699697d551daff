/*
 * Checks and makes ECDSA P-256 signatures with SHA-256 over the exact manifest bytes, in the
 * 64-byte r‖s form encoded as Base64. Verify returns false for any format or cryptographic error
 * instead of throwing, and Sign produces the text Verify reads.
 */
using System.Security.Cryptography;

namespace Weldevo.Core.Update;

/// <summary>
/// The signed manifest is the whole trust chain for the updater: everything
/// else inside it is verified against file hashes (Verification). This
/// verifies the signature over the manifest bytes.
///
/// Format, fixed by the project host: manifest.json + manifest.json.sig, the
/// signature being raw ECDSA P-256 in IEEE P1363 format (r || s, 64 bytes)
/// encoded as Base64 over the exact manifest file bytes.
/// </summary>
public static class ManifestSignature
{
    /// <summary>
    /// PEM public key of the public updater (its host repository carries the
    /// matching private key as a secret). Override for a self-hosted instance
    /// or in tests.
    /// </summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9qWPVcjftHQsegzqse+22JK3A92leUJhtgC+o+cFCHlkn+DTFEfDUDvFKlIQ8LclwKiI8NewW9uecRYlhzH/kw==";

    /// <summary>
    /// False covers both a bad signature and a malformed key/signature: the
    /// caller must treat them the same (refuse the update), and telling them
    /// apart only helps an attacker.
    /// </summary>
    public static bool Verify(byte[] manifest, string signatureBase64,
        string publicKey = PublicKey)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            // The key is Base64 DER SubjectPublicKeyInfo without PEM header lines; a malformed key
            // throws here and so returns false.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // Trim drops surrounding whitespace such as a trailing newline from the .sig file.
            var sig = Convert.FromBase64String(signatureBase64.Trim());
            // A change to any manifest byte, even whitespace, makes this false.
            return ecdsa.VerifyData(manifest, sig,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Sign with the publishing key (tooling only; the app never signs).</summary>
    public static string Sign(byte[] manifest, ECDsa key) => Convert.ToBase64String(
        key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
}
