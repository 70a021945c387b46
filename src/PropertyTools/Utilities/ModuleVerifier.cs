/*
 * Decides whether a module DLL may be loaded by checking a JSON signature file that sits next to
 * it. VerifyModule runs its checks in a fixed order and returns the first failure it meets: the
 * DLL exists, the signature file exists, the version, the key id, revocation, the file name, the
 * SHA-256 hash, and last the Ed25519 signature. BuildCanonicalPayload rebuilds the signed bytes
 * from the parsed JSON, and VerifySignature checks them against the trusted public key. Exceptions
 * raised inside VerifyModule's try block are turned into failed ModuleVerificationResult values
 * rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

namespace PropertyTools.Utilities;

/// <summary>
/// Verifies module DLLs against a compiled-in Ed25519 trust anchor before they are loaded.
/// The signature file next to the DLL must name the trusted key, the DLL's file name and
/// its SHA-256 hash, and carry an Ed25519 signature over the canonical form of its contents.
/// </summary>
internal static class ModuleVerifier
{
    private const int MaximumSignatureBytes = 64 * 1024; // 64 KB limit for signature files

    /// <summary>
    /// These bytes are imported as a raw Ed25519 public key in VerifySignature; if the import fails
    /// there, the exception is caught and logged, and every module fails verification.
    /// </summary>
    private static readonly byte[] s_publicKeyBytes = Convert.FromBase64String("RqWPe1xitw9IMeouASgIWHoGT40KS3D4xwPPgijDXHw=");

    // Revoked key ids. Verification refuses any signature whose keyId is in this set.
    private static readonly HashSet<string> s_revokedKeyIds = new(StringComparer.OrdinalIgnoreCase);

    private const int SupportedVersion = 1;
    private const string TrustedKeyId = "modules-2026-01";

    /// <summary>
    /// Reads the signature file, hashes the DLL, and verifies the Ed25519
    /// signature using the compiled-in trust anchor.
    /// </summary>
    internal static ModuleVerificationResult VerifyModule(string dllPath)
        => VerifyModule(dllPath, TrustedKeyId, s_publicKeyBytes, s_revokedKeyIds);

    /// <summary>
    /// Taking the trust anchor and revocation list as parameters lets callers verify against
    /// another key. A key id that passes the trusted-id check can still be rejected here if it also
    /// appears in the revoked list.
    /// </summary>
    internal static ModuleVerificationResult VerifyModule(string dllPath, string trustedKeyId, byte[] trustedPublicKeyBytes, IReadOnlyCollection<string> revokedKeyIds)
    {
        if (string.IsNullOrWhiteSpace(dllPath) || !File.Exists(dllPath))
        {
            return ModuleVerificationResult.Fail("module DLL not found");
        }

        try
        {
            // The signature file takes the DLL's full path plus ".sig", so "C:\m\Foo.dll" pairs
            // with "C:\m\Foo.dll.sig".
            string signaturePath = dllPath + ".sig";
            if (!File.Exists(signaturePath))
            {
                return ModuleVerificationResult.Fail("missing signature file");
            }

            using JsonDocument signatureDocument = JsonDocument.Parse(BoundedTextReader.ReadFile(signaturePath, MaximumSignatureBytes));
            JsonElement root = signatureDocument.RootElement;
            // This check has to come before the property lookups, because
            // JsonElement.TryGetProperty throws on anything that is not an object.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ModuleVerificationResult.Fail("signature file root is not an object");
            }

            // The version must be a JSON number that fits in an int and equals exactly 1; a quoted
            // "1" fails.
            if (!TryGetInt32(root, "version", out int version) || version != SupportedVersion)
            {
                return ModuleVerificationResult.Fail($"unsupported signature version (expected {SupportedVersion})");
            }

            if (!TryGetString(root, "keyId", out string? keyId) || string.IsNullOrWhiteSpace(keyId))
            {
                return ModuleVerificationResult.Fail("missing keyId");
            }

            if (!StringComparer.OrdinalIgnoreCase.Equals(keyId, trustedKeyId))
            {
                return ModuleVerificationResult.Fail("unknown/rotated signing key '" + keyId + "'");
            }

            // A null revocation collection skips this check rather than failing.
            if (revokedKeyIds != null && revokedKeyIds.Contains(keyId, StringComparer.OrdinalIgnoreCase))
            {
                return ModuleVerificationResult.Fail("revoked signing key '" + keyId + "'");
            }

            // Only the name is compared, not the directory, so a signed DLL still verifies after
            // being moved but fails after being renamed.
            string fileNameFromDll = Path.GetFileName(dllPath);
            if (!TryGetString(root, "fileName", out string? declaredFileName)
                || !string.Equals(declaredFileName, fileNameFromDll, StringComparison.OrdinalIgnoreCase))
            {
                return ModuleVerificationResult.Fail("fileName mismatch");
            }

            if (!TryGetString(root, "sha256", out string? declaredSha256) || string.IsNullOrWhiteSpace(declaredSha256))
            {
                return ModuleVerificationResult.Fail("missing sha256");
            }

            string computedSha256 = ComputeSha256Hex(dllPath);
            // ComputeSha256Hex returns uppercase hex, so the case-insensitive comparison also
            // accepts a lowercase declared hash.
            if (!string.Equals(computedSha256, declaredSha256, StringComparison.OrdinalIgnoreCase))
            {
                return ModuleVerificationResult.Fail("SHA-256 mismatch");
            }

            if (!TryGetString(root, "signature", out string? signatureBase64) || string.IsNullOrWhiteSpace(signatureBase64))
            {
                return ModuleVerificationResult.Fail("missing signature");
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException)
            {
                return ModuleVerificationResult.Fail("signature is not valid Base64");
            }

            // Every property except "signature" goes into the payload, including version, keyId,
            // fileName, sha256 and any extra properties, so the signature covers all of them.
            string canonicalPayload = BuildCanonicalPayload(root);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);
            if (!VerifySignature(trustedPublicKeyBytes, payloadBytes, signatureBytes))
            {
                return ModuleVerificationResult.Fail("Ed25519 signature verification failed");
            }

            return ModuleVerificationResult.Success();
        }
        catch (JsonException ex)
        {
            // This catch must come before the general one, because C# requires the more specific
            // exception type first.
            return ModuleVerificationResult.Fail("signature file JSON parse error: " + ex.Message);
        }
        catch (Exception ex)
        {
            return ModuleVerificationResult.Fail("verification error: " + ex.Message);
        }
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns 64 uppercase hex characters.
    /// </summary>
    private static string ComputeSha256Hex(string path)
    {
        using SHA256 sha = SHA256.Create();
        using FileStream stream = File.OpenRead(path);
        byte[] hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Canonical byte stream = the signature file's JSON with the "signature"
    /// property removed and the remaining properties sorted by name (Ordinal),
    /// re-written via a Utf8JsonWriter with no optional whitespace.
    /// </summary>
    private static string BuildCanonicalPayload(JsonElement root)
    {
        using MemoryStream buffer = new();
        using Utf8JsonWriter writer = new(buffer, new JsonWriterOptions { Indented = false, SkipValidation = false });

        // For example, {"version":1,"signature":"x","keyId":"k","fileName":"a.dll"} is written as
        // {"fileName":"a.dll","keyId":"k","version":1}. Ordinal sorting puts uppercase names
        // before lowercase ones.
        writer.WriteStartObject();
        foreach (JsonProperty property in root.EnumerateObject()
                     .Where(property => !string.Equals(property.Name, "signature", StringComparison.Ordinal))
                     .OrderBy(property => property.Name, StringComparer.Ordinal))
        {
            writer.WritePropertyName(property.Name);
            CanonicalJsonWriter.WriteCanonical(property.Value, writer);
        }

        writer.WriteEndObject();
        writer.Flush();

        // This string is encoded back to UTF-8 in VerifyModule before verification, so the signer
        // must sign exactly these bytes.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static bool VerifySignature(byte[] publicKeyBytes, byte[] payloadBytes, byte[] signatureBytes)
    {
        try
        {
            SignatureAlgorithm algorithm = SignatureAlgorithm.Ed25519;
            PublicKey publicKey = PublicKey.Import(algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
            // Verify returns false for a signature that does not match. Exceptions from the import
            // or the verify are logged and reported as false.
            return algorithm.Verify(publicKey, payloadBytes, signatureBytes);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("ModuleVerifier", "Module Ed25519 verification threw an exception.", ex);
            return false;
        }
    }

    private static bool TryGetString(JsonElement root, string propertyName, out string? value)
    {
        if (root.TryGetProperty(propertyName, out JsonElement element) && element.ValueKind == JsonValueKind.String)
        {
            // GetString returns null only for a JSON null, which the String kind check already
            // rules out, so the fallback to empty only keeps the type non-null.
            value = element.GetString() ?? string.Empty;
            return true;
        }

        value = null;
        return false;
    }

    private static bool TryGetInt32(JsonElement root, string propertyName, out int value)
    {
        // TryGetInt32 fails for fractional numbers and for values outside the int range, so those
        // count as missing.
        if (root.TryGetProperty(propertyName, out JsonElement element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }
}

/// <summary>Outcome of a module DLL verification attempt.</summary>
internal sealed record ModuleVerificationResult(bool IsValid, string? FailureReason)
{
    /// <summary>
    /// A success has a null FailureReason; every failure from Fail carries a non-null reason.
    /// </summary>
    internal static ModuleVerificationResult Success()
    {
        return new ModuleVerificationResult(true, null);
    }

    internal static ModuleVerificationResult Fail(string reason)
    {
        return new ModuleVerificationResult(false, reason);
    }
}
