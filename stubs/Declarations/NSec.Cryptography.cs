// Stand-in for NSec.Cryptography, which has no net48 build (it targets .NET 6+ and wraps libsodium).
// The add-in calls only SignatureAlgorithm.Ed25519, PublicKey.Import(algorithm, bytes, KeyBlobFormat.RawPublicKey)
// and algorithm.Verify(key, data, signature), always with byte[] arguments (LicenseHelper, ModuleVerifier,
// UpdateManifestService). Those members are declared here with NSec's names and behaviour, and the Ed25519 work
// is handed to BouncyCastle.Cryptography (Ed25519PublicKeyParameters, Ed25519Signer), which does run on net48.
// Nothing here weakens a check: a key that is not 32 bytes (or is not a valid point) is rejected at Import with
// a FormatException, as NSec does, and Verify returns false for any signature that does not verify.
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NSec.Cryptography
{
    /// <summary>NSec's key blob formats; only the one the add-in uses.</summary>
    public enum KeyBlobFormat
    {
        RawPublicKey = -1,
    }

    /// <summary>NSec's signature algorithm; only Ed25519 exists here.</summary>
    public sealed class SignatureAlgorithm
    {
        /// <summary>Ed25519 public key size in bytes.</summary>
        private const int PublicKeySize = 32;

        /// <summary>Ed25519 signature size in bytes.</summary>
        private const int SignatureSize = 64;

        private SignatureAlgorithm()
        {
        }

        public static SignatureAlgorithm Ed25519 { get; } = new SignatureAlgorithm();

        /// <summary>
        /// True only when <paramref name="signature"/> is a valid Ed25519 signature of
        /// <paramref name="data"/> under <paramref name="publicKey"/>. A signature of the wrong length gives false.
        /// </summary>
        public bool Verify(PublicKey publicKey, byte[] data, byte[] signature)
        {
            if (publicKey is null)
            {
                throw new ArgumentNullException(nameof(publicKey));
            }

            if (!ReferenceEquals(publicKey.Algorithm, this))
            {
                throw new ArgumentException("The key is for a different algorithm.", nameof(publicKey));
            }

            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (signature is null || signature.Length != SignatureSize)
            {
                return false;
            }

            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey.Parameters);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }

        internal Ed25519PublicKeyParameters ImportRawPublicKey(byte[] blob)
        {
            if (blob is null)
            {
                throw new ArgumentNullException(nameof(blob));
            }

            if (blob.Length != PublicKeySize)
            {
                throw new FormatException("The key blob is not a raw Ed25519 public key (32 bytes expected).");
            }

            try
            {
                return new Ed25519PublicKeyParameters(blob, 0);
            }
            catch (ArgumentException ex)
            {
                // BouncyCastle rejects an encoding that is not a point on the curve.
                throw new FormatException("The key blob is not a valid Ed25519 public key.", ex);
            }
        }
    }

    /// <summary>NSec's public key; holds the imported Ed25519 key.</summary>
    public sealed class PublicKey
    {
        private PublicKey(SignatureAlgorithm algorithm, Ed25519PublicKeyParameters parameters)
        {
            Algorithm = algorithm;
            Parameters = parameters;
        }

        public SignatureAlgorithm Algorithm { get; }

        internal Ed25519PublicKeyParameters Parameters { get; }

        /// <summary>
        /// Imports a raw 32-byte Ed25519 public key. Throws FormatException for a blob of the wrong length or
        /// encoding and ArgumentException for a format other than RawPublicKey.
        /// </summary>
        public static PublicKey Import(SignatureAlgorithm algorithm, byte[] blob, KeyBlobFormat format)
        {
            if (algorithm is null)
            {
                throw new ArgumentNullException(nameof(algorithm));
            }

            if (format != KeyBlobFormat.RawPublicKey)
            {
                throw new ArgumentException("Only KeyBlobFormat.RawPublicKey is supported.", nameof(format));
            }

            return new PublicKey(algorithm, algorithm.ImportRawPublicKey(blob));
        }
    }
}
