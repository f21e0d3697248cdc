using Pelbera.Shared;

namespace Pelbera.Shared.Tests;

/// <summary>Signing: a signed manifest verifies with its key only, and only while untouched.</summary>
public class SigningTests
{
    [Fact]
    public void SignedManifest_FailsWhenTamperedOrCheckedWithAnotherKey()
    {
        var (priv, pub) = Ed25519Signer.GenerateKeyPair();
        var files = new List<ManifestFile>
        {
            new() { Path = "b.txt", Size = 2, Sha256 = new string('b', 64), ZSize = 2 },
            new() { Path = "a.txt", Size = 1, Sha256 = new string('a', 64), ZSize = 1 },
        };
        var m = PackageWriter.BuildManifest(PackageType.Ui, 3, files);
        Ed25519Signer.SignManifest(m, priv);

        // Fresh copy through the wire form each time: the signature survives serialization.
        Manifest Copy() => ManifestJson.ReadManifest(ManifestJson.SerializeManifest(m));
        Assert.True(Ed25519Signer.VerifyManifest(Copy(), pub));
        // An unrelated, freshly generated public key must reject.
        Assert.False(Ed25519Signer.VerifyManifest(Copy(), Ed25519Signer.GenerateKeyPair().PublicKey));

        // Mirrors and build version are covered by the signature; a malformed or missing signature
        // must return false rather than throw.
        Action<Manifest>[] tampers =
        [
            t => t.Files[0].Size++,
            t => t.Files[1].Sha256 = new string('c', 64),
            t => t.Mirrors.Add("https://mirror.example/"),
            t => t.BuildVersion++,
            t => t.Signature = "not base64!",
            t => t.Signature = null,
        ];
        foreach (var tamper in tampers)
        {
            // Each case gets its own copy so earlier tampers don't stack; every change must break
            // verification alone.
            var t = Copy();
            tamper(t);
            Assert.False(Ed25519Signer.VerifyManifest(t, pub));
        }
    }
}
