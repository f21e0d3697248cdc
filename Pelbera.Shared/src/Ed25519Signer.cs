using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Pelbera.Shared;

/// <summary>
/// Ed25519 signing via the BouncyCastle signer. A manifest signature covers the serialized
/// manifest JSON with <see cref="Manifest.Signature"/> cleared; the signature then rides inside the JSON.
/// </summary>
public static class Ed25519Signer
{
    /// <summary>
    /// Raw key lengths as BouncyCastle encodes them; the key constructors below read 32 bytes from
    /// offset 0.
    /// </summary>
    public const int KeySize = 32;       // seed/secret and public
    public const int SignatureSize = 64;

    /// <summary>Generate a fresh keypair: (privateKey, publicKey), both raw 32 bytes.</summary>
    public static (byte[] PrivateKey, byte[] PublicKey) GenerateKeyPair()
    {
        var gen = new Ed25519KeyPairGenerator();
        // A fresh SecureRandom seeds each keypair, so two calls give unrelated keys.
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var kp = gen.GenerateKeyPair();
        var priv = (Ed25519PrivateKeyParameters)kp.Private;
        var pub = (Ed25519PublicKeyParameters)kp.Public;
        return (priv.GetEncoded(), pub.GetEncoded());
    }

    /// <summary>Derive the public key from a 32-byte private seed/secret.</summary>
    public static byte[] PublicKeyFromPrivate(byte[] privateKey)
    {
        // The private key is read as a raw 32-byte seed starting at offset 0.
        var priv = new Ed25519PrivateKeyParameters(privateKey, 0);
        return priv.GeneratePublicKey().GetEncoded();
    }

    /// <summary>Sign <paramref name="data"/>; returns a 64-byte signature.</summary>
    public static byte[] Sign(byte[] privateKey, ReadOnlySpan<byte> data)
    {
        var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        signer.Init(forSigning: true, new Ed25519PrivateKeyParameters(privateKey, 0));
        // The whole message is fed in one update; Ed25519 signs the full message rather than a
        // prehash.
        signer.BlockUpdate(data);
        return signer.GenerateSignature();
    }

    /// <summary>Verify a 64-byte signature over <paramref name="data"/>.</summary>
    public static bool Verify(byte[] publicKey, ReadOnlySpan<byte> data, byte[] signature)
    {
        // A signature of the wrong length is rejected here, before it reaches the BouncyCastle
        // verifier.
        if (signature.Length != SignatureSize) return false;
        var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        signer.Init(forSigning: false, new Ed25519PublicKeyParameters(publicKey, 0));
        signer.BlockUpdate(data);
        return signer.VerifySignature(signature);
    }

    /// <summary>Sign a manifest in place: sets <see cref="Manifest.Signature"/> to base64.</summary>
    public static void SignManifest(Manifest manifest, byte[] privateKey)
    {
        // The signature covers the manifest with Signature nulled, so the signature can sit inside
        // the same JSON it covers.
        var sig = Sign(privateKey, ManifestJson.SigningBytes(manifest));
        manifest.Signature = Convert.ToBase64String(sig);
    }

    /// <summary>
    /// Verify a manifest's signature against <paramref name="publicKey"/>. Fails (returns false) on a
    /// missing or malformed signature. Does no file I/O: the caller supplies both the public key
    /// and the decoded manifest.
    /// </summary>
    public static bool VerifyManifest(Manifest manifest, byte[] publicKey)
    {
        // A null or empty signature fails outright; callers decide whether that counts as an
        // error.
        if (string.IsNullOrEmpty(manifest.Signature)) return false;
        byte[] sig;
        // Malformed base64 counts as a failed signature rather than an exception.
        try { sig = Convert.FromBase64String(manifest.Signature); }
        catch (FormatException) { return false; }
        // Any edit to a file entry, total or header field after signing changes these bytes, so
        // verification fails.
        return Verify(publicKey, ManifestJson.SigningBytes(manifest), sig);
    }
}
