using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyvaNor.Utilities;

namespace CyvaNor.Licensing;

/// <summary>
/// Checks the vendor's signatures with the one public key built in here.
///
/// The rule: ECDSA P-256 with SHA-256; a signature is the base64 of its DER (RFC 3279) encoding.
/// - A server answer (<see cref="Verify"/>) is a JSON object whose "signature" string field signs
///   the object's other top-level properties, in document order, written compactly as one object
///   by System.Text.Json's Utf8JsonWriter with default options, as UTF-8 bytes.
/// - A local licence (<see cref="VerifyLocalLicense"/>) signs "licenseKey|machineId|activatedAt".
/// - An installer (<see cref="VerifyInstallerSignature"/>) signs the file-hash string as given.
/// Each method returns false, never throws, on anything missing or malformed. Only the public
/// half of the key exists in the program; nothing here or elsewhere can sign.
/// </summary>
public static class SignatureVerifier
{
    private const string LOG_CLASS = "SignatureVerifier";

    /// <summary>The vendor's public key, SubjectPublicKeyInfo (DER) in base64.</summary>
    private const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErcr8nZ1ks+OQ9VsX1lrF0D1oq8P5Xbo9D4uYMz/Hf+okmdSBXoMzliqmjKkhQjty+JkRyHOQztz9XRZs/3QU5g==";

    /// <summary>
    /// Verifies a signed server answer: the "signature" field over the other properties.
    /// The element is not kept after the call returns.
    /// </summary>
    public static bool Verify(JsonElement root)
    {
        try
        {
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("signature", out var signatureElement) ||
                signatureElement.ValueKind != JsonValueKind.String)
            {
                DebugLog.LogWarning(LOG_CLASS, "Response has no signature field");
                return false;
            }

            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                foreach (var property in root.EnumerateObject())
                {
                    if (property.NameEquals("signature")) continue;
                    property.WriteTo(writer);
                }
                writer.WriteEndObject();
            }

            return VerifyBytes(buffer.ToArray(), signatureElement.GetString()!);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SignatureVerifier.Verify");
            return false;
        }
    }

    /// <summary>
    /// Verifies the signature of a saved licence over "licenseKey|machineId|activatedAt".
    /// </summary>
    public static bool VerifyLocalLicense(string licenseKey, string machineId, string activatedAt, string signature)
    {
        return VerifyBytes(Encoding.UTF8.GetBytes($"{licenseKey}|{machineId}|{activatedAt}"), signature);
    }

    /// <summary>
    /// Verifies an installer's signature over its file-hash string.
    /// </summary>
    public static bool VerifyInstallerSignature(string fileHash, string installerSignature)
    {
        return VerifyBytes(Encoding.UTF8.GetBytes(fileHash), installerSignature);
    }

    private static bool VerifyBytes(byte[] message, string signatureBase64)
    {
        try
        {
            var signature = Convert.FromBase64String(signatureBase64);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
            return key.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex)
        {
            // Bad base64, a null argument or a malformed signature all count as not verified.
            DebugLog.LogWarning(LOG_CLASS, $"Signature check failed: {ex.GetType().Name}");
            return false;
        }
    }
}
