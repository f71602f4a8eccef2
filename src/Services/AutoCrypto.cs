using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ZalriZo.Installer.Services;

/// <summary>
/// Cryptographic core. Pure functions, no IO.
///
///   Data key = PBKDF2-SHA256(600_000 iters,
///              utf8(password), sha256(cert.der) || salt32, 64 bytes)
///
///   WireGuard keypairs: x25519 (RFC 7748) over BigInteger.
/// </summary>
public static class AutoCrypto
{
    public const int DataKeyIterations = 600_000;

    /// <summary>PEM form: hashes the certificate's DER, draws a fresh 32-byte salt,
    /// returns the data key and the salt as lowercase hex.</summary>
    public static (byte[] dataKey, string salt32Hex) DeriveDataKey(string password, string certPem)
    {
        using var cert = X509Certificate2.CreateFromPem(certPem);
        var certSha256 = SHA256.HashData(cert.RawData);
        // A fresh salt on every call means the same password and certificate give a different key
        // each time, so the returned hex salt must be stored to derive it again.
        var salt32 = RandomNumberGenerator.GetBytes(32);
        return (DeriveDataKey(password, certSha256, salt32), Convert.ToHexString(salt32).ToLowerInvariant());
    }

    /// <summary>The contract, from its raw inputs.</summary>
    public static byte[] DeriveDataKey(string password, byte[] certSha256, byte[] salt32)
    {
        // Salt is the 32-byte certificate hash followed by the 32-byte random salt, 64 bytes,
        // binding the key to this certificate.
        var salt = new byte[certSha256.Length + salt32.Length];
        Buffer.BlockCopy(certSha256, 0, salt, 0, certSha256.Length);
        Buffer.BlockCopy(salt32, 0, salt, certSha256.Length, salt32.Length);
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            DataKeyIterations,
            HashAlgorithmName.SHA256,
            64);
    }

    /// <summary>
    /// A fresh x25519 keypair: 32 random bytes, RFC 7748-clamped, then the
    /// x25519 function with the base point (u = 9).
    /// </summary>
    public static (string privB64, string pubB64) NewWireGuardKeyPair()
    {
        var priv = RandomNumberGenerator.GetBytes(32);
        // RFC 7748 clamping: clear the low 3 bits, clear bit 255 and set bit 254.
        priv[0] &= 248;
        priv[31] &= 127;
        priv[31] |= 64;
        return (Convert.ToBase64String(priv), Convert.ToBase64String(X25519PublicKey(priv)));
    }

    /// <summary>The x25519 base-point function: scalar × 9 (RFC 7748 §5).</summary>
    public static byte[] X25519PublicKey(byte[] privateKey)
    {
        var basepoint = new byte[32];
        basepoint[0] = 9;
        return X25519(privateKey, basepoint);
    }

    // ── x25519 (RFC 7748 §5), BigInteger, little-endian u-coordinates ──
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;

    private static BigInteger Mod(BigInteger v)
    {
        v %= P;
        return v.Sign < 0 ? v + P : v;
    }

    public static byte[] X25519(byte[] scalar, byte[] u)
    {
        // Clamp, for callers handing in raw random bytes; clamping is the
        // identity on an already-clamped key.
        var k = (byte[])scalar.Clone();
        k[0] &= 248;
        k[31] &= 127;
        k[31] |= 64;
        var uc = (byte[])u.Clone();
        // RFC 7748 masks the top bit of an incoming u-coordinate before use.
        uc[31] &= 127;

        var x1 = new BigInteger(uc, isUnsigned: true, isBigEndian: false);
        BigInteger x2 = 1, z2 = 0, x3 = x1, z3 = 1;
        int swap = 0;

        // Bits 254 down to 0; bit 255 is always cleared by clamping, and bit 254 is always set.
        for (int t = 254; t >= 0; t--)
        {
            int kt = (k[t >> 3] >> (t & 7)) & 1;
            swap ^= kt;
            // Swaps only when the current bit differs from the previous one, so each pair sits in
            // the order the ladder step expects.
            if (swap == 1) { (x2, x3) = (x3, x2); (z2, z3) = (z3, z2); }
            swap = kt;

            BigInteger a = Mod(x2 + z2);
            BigInteger aa = Mod(a * a);
            BigInteger b = Mod(x2 - z2);
            BigInteger bb = Mod(b * b);
            BigInteger e = Mod(aa - bb);
            BigInteger c = Mod(x3 + z3);
            BigInteger d = Mod(Mod(x3 - z3) * a);
            BigInteger da = Mod(c * b);
            x3 = Mod(Mod(d + da) * Mod(d + da));
            BigInteger diff = Mod(d - da);
            z3 = Mod(x1 * Mod(diff * diff));
            x2 = Mod(aa * bb);
            // 121665 is (486662 - 2) / 4, from the curve constant A of Curve25519.
            z2 = Mod(e * Mod(aa + 121665 * e));
        }
        // Undoes any swap still pending after the last bit.
        if (swap == 1) { (x2, x3) = (x3, x2); (z2, z3) = (z3, z2); }

        // Converts projective x2/z2 to affine via Fermat inversion, z^(p-2) mod p; if z2 is 0 the
        // result is 0.
        BigInteger result = Mod(x2 * BigInteger.ModPow(z2, P - 2, P));
        var outBytes = result.ToByteArray(isUnsigned: true, isBigEndian: false);
        // Pads to exactly 32 little-endian bytes, since ToByteArray drops high zero bytes.
        var padded = new byte[32];
        Buffer.BlockCopy(outBytes, 0, padded, 0, Math.Min(outBytes.Length, 32));
        return padded;
    }
}
