using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Tests;

public class AutoCryptoTests
{
    private static byte[] Hex(string s) => Convert.FromHexString(s);

    [Fact]
    public void X25519_MatchesTheRfc7748Vectors()
    {
        // §5.2, the first scalar-multiplication vector.
        Assert.Equal(
            Hex("c3da55379de9c6908e94ea4df28d084f32eccf03491c71f754b4075577a28552"),
            AutoCrypto.X25519(Hex("a546e36bf0527c9d3b16154b82465edd62144c0ac1fc5a18506a2244ba449ac4"),
                              Hex("e6db6867583030db3594c1a424b15f7c726624ec26b3353b10a903a6d0ab1c4c")));

        // §6.1, the Diffie-Hellman key pairs and their shared secret.
        var alicePriv = Hex("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
        var bobPriv = Hex("5dab087e624a8a4b79e17f8b83800ee66f3bb1292618b6fd1c2f8b27ff88e0eb");
        var alicePub = AutoCrypto.X25519PublicKey(alicePriv);
        var bobPub = AutoCrypto.X25519PublicKey(bobPriv);
        Assert.Equal(Hex("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a"), alicePub);
        Assert.Equal(Hex("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f"), bobPub);
        var shared = Hex("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742");
        // Both sides must reach the same secret, each from its own private key and the other's
        // public key.
        Assert.Equal(shared, AutoCrypto.X25519(alicePriv, bobPub));
        Assert.Equal(shared, AutoCrypto.X25519(bobPriv, alicePub));
    }

    [Fact]
    public void NewWireGuardKeyPair_PublicHalfIsTheClampedPrivateTimesNine()
    {
        var (privB64, pubB64) = AutoCrypto.NewWireGuardKeyPair();
        var priv = Convert.FromBase64String(privB64);
        // Clamping clears the three low bits of the first byte, so the scalar is a multiple of
        // eight.
        Assert.Equal(0, priv[0] & 7);
        // Clamping also clears bit 7 and sets bit 6 of the last byte; masking with 192 keeps just
        // those two, so 64 means cleared and set.
        Assert.Equal(64, priv[31] & 192);
        // The public half must be derived from the private bytes exactly as they are stored, so
        // the stored key is already clamped.
        Assert.Equal(AutoCrypto.X25519PublicKey(priv), Convert.FromBase64String(pubB64));
    }

    [Fact]
    public void DeriveDataKey_IsRepeatableAndBoundToTheCertificate()
    {
        var certSha = SHA256.HashData("certificate"u8.ToArray());
        var salt = new byte[32];
        var key = AutoCrypto.DeriveDataKey("pässword", certSha, salt);
        Assert.Equal(64, key.Length);
        Assert.Equal(key, AutoCrypto.DeriveDataKey("pässword", certSha, salt));
        // Only the certificate hash changes here, so a different key shows that the key depends on
        // the certificate.
        Assert.NotEqual(key, AutoCrypto.DeriveDataKey("pässword", SHA256.HashData("other"u8.ToArray()), salt));

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=node", ecdsa, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        // The PEM overload draws its own salt and returns it as lowercase hex: 64 digits, so 32
        // bytes.
        var (pemKey, saltHex) = AutoCrypto.DeriveDataKey("pässword", cert.ExportCertificatePem());
        Assert.Matches("^[0-9a-f]{64}$", saltHex);
        // The same key comes back from the SHA-256 of the certificate's DER bytes and the returned
        // salt, so the PEM form is hashed as DER, not as text.
        Assert.Equal(pemKey, AutoCrypto.DeriveDataKey("pässword", SHA256.HashData(cert.RawData), Hex(saltHex)));
    }
}
