/*
 * Checks ModuleVerifier.VerifyModule's refusals on a file of plain bytes in a temporary folder.
 * Each test writes, or leaves out, a .sig beside the file with WriteSig, and compares the
 * FailureReason. Verify always passes the test key id, the public half of m_trusted and an empty
 * array. Each refusal test breaks one thing: the file, the key id, the hash or the signing key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using PropertyTools.Utilities;

namespace PropertyTools.Tests;

/// <summary>
/// Goes through the overload that takes the trusted key, with a key pair made here and never
/// stored; the compiled-in key is not involved.
/// </summary>
public sealed class ModuleVerifierTests : IDisposable
{
    private const string TrustedKeyId = "test-modules-key";

    private readonly string m_directory;
    private readonly string m_dllPath;
    /// <summary>
    /// A new key pair for each test instance, made in memory, so no key is shared between tests or
    /// written to disk.
    /// </summary>
    private readonly AsymmetricCipherKeyPair m_trusted = NewKeyPair();

    public ModuleVerifierTests()
    {
        m_directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pt-sig-" + Guid.NewGuid().ToString("N"))).FullName;
        m_dllPath = Path.Combine(m_directory, "X.Module.dll");
        File.WriteAllBytes(m_dllPath, Encoding.ASCII.GetBytes("not really a module, only bytes to hash"));
    }

    public void Dispose() => Directory.Delete(m_directory, recursive: true);

    [Fact]
    public void ModuleWithoutSig_IsRefused()
    {
        ModuleVerificationResult result = Verify();

        Assert.False(result.IsValid);
        Assert.Equal("missing signature file", result.FailureReason);
    }

    [Fact]
    public void UnknownKeyId_IsRefused()
    {
        // Signed correctly with m_trusted but under a key id Verify doesn't pass, so only the key
        // id lookup can refuse it.
        WriteSig("some-other-key", Sha256Hex(m_dllPath), m_trusted);

        ModuleVerificationResult result = Verify();

        Assert.False(result.IsValid);
        Assert.StartsWith("unknown/rotated signing key", result.FailureReason);
    }

    [Fact]
    public void Sha256Mismatch_IsRefused()
    {
        WriteSig(TrustedKeyId, Sha256Hex(m_dllPath), m_trusted);
        // Appending after signing changes the file's hash, while the .sig still carries the old
        // hash and a signature that is valid over it.
        File.AppendAllText(m_dllPath, "tampered");

        ModuleVerificationResult result = Verify();

        Assert.False(result.IsValid);
        Assert.Equal("SHA-256 mismatch", result.FailureReason);
    }

    [Fact]
    public void BadSignature_IsRefused()
    {
        // Control: the same file signed by the trusted (test) key passes, so the refusal below
        // comes from the signature itself.
        WriteSig(TrustedKeyId, Sha256Hex(m_dllPath), m_trusted);
        Assert.True(Verify().IsValid);

        // Same fields, but signed by a new key pair, so the key id and hash match yet the
        // signature fails against m_trusted's public key.
        WriteSig(TrustedKeyId, Sha256Hex(m_dllPath), NewKeyPair());

        ModuleVerificationResult result = Verify();

        Assert.False(result.IsValid);
        Assert.Equal("Ed25519 signature verification failed", result.FailureReason);
    }

    private ModuleVerificationResult Verify() =>
        ModuleVerifier.VerifyModule(
            m_dllPath,
            TrustedKeyId,
            ((Ed25519PublicKeyParameters)m_trusted.Public).GetEncoded(),
            Array.Empty<string>());

    /// <summary>
    /// Writes X.Module.dll.sig; the signed bytes are the sig's properties other than "signature",
    /// sorted by name, without whitespace (ModuleVerifier.BuildCanonicalPayload).
    /// </summary>
    private void WriteSig(string keyId, string sha256, AsymmetricCipherKeyPair signingKey)
    {
        // The same field string goes into both the signed payload and the .sig, so the two can't
        // differ; fields in another order or with spaces would sign bytes other than the payload
        // the verifier rebuilds.
        string fields = $"\"fileName\":\"X.Module.dll\",\"keyId\":\"{keyId}\",\"sha256\":\"{sha256}\",\"version\":1";
        byte[] payload = Encoding.UTF8.GetBytes("{" + fields + "}");

        var signer = new Ed25519Signer();
        signer.Init(true, signingKey.Private);
        signer.BlockUpdate(payload, 0, payload.Length);
        string signature = Convert.ToBase64String(signer.GenerateSignature());

        File.WriteAllText(m_dllPath + ".sig", "{" + fields + ",\"signature\":\"" + signature + "\"}");
    }

    private static AsymmetricCipherKeyPair NewKeyPair()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private static string Sha256Hex(string path)
    {
        using SHA256 sha = SHA256.Create();
        // Uppercase hex with the dashes removed; bytes 0A 1B become "0A1B".
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
    }
}
