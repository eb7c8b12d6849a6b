/*
 * Implements Ed25519 key derivation, signing and verification on edwards25519, with all field
 * arithmetic done in BigInteger modulo P. GetPublicKey and Sign both hash the 32-byte seed with
 * SHA-512, clamp the low half into a scalar and multiply the base point with ScalarMult, which is
 * built on Add. Sign also uses the high half of that hash to derive a deterministic nonce. Verify
 * decodes the public key and the signature's R with TryDecodePoint, recomputes the challenge hash
 * and compares the EncodePoint encodings of s·B and R + c·A.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace Quadessa.PayloadRuntime;

/// <summary>
/// Minimal Ed25519 signing and verification implemented with zero external dependencies. Uses BigInteger in
/// extended projective coordinates on the edwards25519 curve. Intended for short, infrequent checks,
/// not bulk crypto workloads.
/// </summary>
internal static class PayloadEd25519
{
    // Curve25519 field prime p = 2^255 − 19, group order L, and curve constant d.
    private static readonly BigInteger P = (BigInteger.One << 255) - 19;
    private static readonly BigInteger L = (BigInteger.One << 252) +
        BigInteger.Parse("27742317777372353535851937790883648493", CultureInfo.InvariantCulture);
    /// <summary>
    /// D is computed as −121665/121666 mod P through Inv, which reads P. Static initialisers run in
    /// textual order, so P must stay declared above D.
    /// </summary>
    private static readonly BigInteger D = Mod(new BigInteger(-121665) * Inv(new BigInteger(121666)), P);
    private static readonly BigInteger SqrtM1 = BigInteger.Parse("19681161376707505956807079304988542015446066515923890162744021073123829784752", CultureInfo.InvariantCulture);

    /// <summary>Extended coordinates (X:Y:Z:T) — x = X/Z, y = Y/Z, T = X·Y/Z.</summary>
    private readonly record struct ExtPoint(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    /// <summary>
    /// Identity point (0,1,1,0). ScalarMult starts its accumulator here, so a scalar of zero yields
    /// the identity.
    /// </summary>
    private static readonly ExtPoint Neutral = new(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);
    private static readonly BigInteger Bx = BigInteger.Parse("15112221349535400772501151409588531511454012693041857206046113283949847762202", CultureInfo.InvariantCulture);
    private static readonly BigInteger By = BigInteger.Parse("46316835694926478169428394003475163141307993866256225615783033603165251855960", CultureInfo.InvariantCulture);
    /// <summary>
    /// With Z = 1 the extended coordinate T reduces to Bx·By mod P.
    /// </summary>
    private static readonly ExtPoint BasePoint = new(Bx, By, BigInteger.One, Mod(Bx * By, P));

    /// <summary>
    /// C# % keeps the dividend's sign: for example −3 % 7 is −3, and adding 7 gives 4. Every result
    /// therefore lies in [0, m).
    /// </summary>
    private static BigInteger Mod(BigInteger v, BigInteger m)
    {
        var r = v % m;
        return r.Sign < 0 ? r + m : r;
    }

    /// <summary>
    /// Since P is prime, x^(P−2) is the inverse of x modulo P. For x ≡ 0 this returns 0 and does
    /// not throw.
    /// </summary>
    private static BigInteger Inv(BigInteger x) => BigInteger.ModPow(Mod(x, P), P - 2, P);

    private static ExtPoint Add(ExtPoint p1, ExtPoint p2)
    {
        // "add-2008-hwcd" for a = −1 (ed25519 / Curve25519 twisted edwards).
        var A = Mod((p1.Y - p1.X) * (p2.Y - p2.X), P);
        var B = Mod((p1.Y + p1.X) * (p2.Y + p2.X), P);
        // The doubled products match the formula's use of 2·d and 2·Z1·Z2.
        var C = Mod(p1.T * 2 * D * p2.T, P);
        var DD = Mod(p1.Z * 2 * p2.Z, P);
        var E = Mod(B - A, P);
        var F = Mod(DD - C, P);
        var G = Mod(DD + C, P);
        var H = Mod(B + A, P);

        return new ExtPoint(
            Mod(E * F, P),
            Mod(G * H, P),
            Mod(F * G, P),
            Mod(E * H, P));
    }

    /// <summary>
    /// Right-to-left double-and-add. For k = 5 (binary 101): bit 0 is set, so acc = pt and addend =
    /// 2pt. Bit 1 is clear, so addend = 4pt. Bit 2 is set, so acc = 5pt. Then bits reaches 0 and
    /// the loop ends. A k of zero or below returns Neutral.
    /// </summary>
    private static ExtPoint ScalarMult(ExtPoint pt, BigInteger k)
    {
        var acc = Neutral;
        var addend = pt;
        var bits = k;
        while (bits > BigInteger.Zero)
        {
            if (!bits.IsEven)
            {
                acc = Add(acc, addend);
            }

            addend = Add(addend, addend);
            bits >>= 1;
        }

        return acc;
    }

    private static byte[] EncodePoint(ExtPoint pt)
    {
        // Dividing by Z gives affine x and y, so equal points always produce equal bytes. The
        // encoding is y in 32 little-endian bytes; bytes past buf's length stay zero.
        var zInv = Inv(pt.Z);
        var x = Mod(pt.X * zInv, P);
        var y = Mod(pt.Y * zInv, P);
        var buf = y.ToByteArray(isUnsigned: true, isBigEndian: false);
        var enc = new byte[32];
        Buffer.BlockCopy(buf, 0, enc, 0, Math.Min(32, buf.Length));
        if (!x.IsEven)
        {
            // y < P < 2^255, so bit 255 is free to carry x's parity.
            enc[31] |= 0x80; // sign bit lives in the MSB of the last byte.
        }

        return enc;
    }

    private static bool TryDecodePoint(ReadOnlySpan<byte> enc, out ExtPoint pt)
    {
        pt = Neutral;
        if (enc.Length != 32)
        {
            return false;
        }

        // The data is copied so the sign bit can be cleared without touching the caller's span.
        var bytes = enc.ToArray();
        var signBit = (bytes[31] >> 7) & 1;
        bytes[31] &= 0x7F;
        var y = new BigInteger(bytes, isUnsigned: true, isBigEndian: false);
        // Rejecting y ≥ P makes every accepted encoding canonical.
        if (y >= P)
        {
            return false;
        }

        // Solve x² = (y²−1) / (d·y²+1).
        var y2 = Mod(y * y, P);
        var u = Mod(y2 - 1, P);
        var v = Mod(D * y2 + 1, P);
        var v3 = Mod(v * v * v, P);
        var v7 = Mod(v3 * v3 * v, P);
        var x = Mod(u * v7, P);
        // Computes the candidate x = u·v³·(u·v⁷)^((P−5)/8), a square root of u/v that needs no
        // separate inversion. The check below confirms that v·x² equals u.
        x = Mod(Mod(u * v3, P) * BigInteger.ModPow(x, (P - 5) / 8, P), P);

        var vx2 = Mod(v * Mod(x * x, P), P);
        if (vx2 != u)
        {
            // When v·x² equals −u, multiplying by SqrtM1 corrects the candidate. Any other value
            // means no curve point has this y.
            if (vx2 == Mod(-u, P))
            {
                x = Mod(x * SqrtM1, P);
            }
            else
            {
                return false;
            }
        }

        // x = 0 has no odd counterpart, so a set sign bit cannot be honoured.
        if (x.IsZero && signBit == 1)
        {
            return false;
        }

        if ((x.IsEven ? 0 : 1) != signBit)
        {
            // P is odd, so P − x flips the parity and selects the other root.
            x = P - x;
        }

        pt = new ExtPoint(x, y, BigInteger.One, Mod(x * y, P));
        return true;
    }

    /// <summary>Derives the Ed25519 public key (32 bytes) for a 32-byte private seed.</summary>
    public static byte[] GetPublicKey(ReadOnlySpan<byte> privateSeed32)
    {
        if (privateSeed32.Length != 32)
        {
            throw new ArgumentException("Ed25519 private seed must be 32 bytes.", nameof(privateSeed32));
        }

        var sk = SHA512.HashData(privateSeed32);
        // Clamping clears the low three bits so the scalar is a multiple of 8, clears bit 255 and
        // sets bit 254.
        sk[0] &= 0xF8;
        sk[31] &= 0x7F;
        sk[31] |= 0x40;
        var scalar = new BigInteger(sk.AsSpan(0, 32), isUnsigned: true, isBigEndian: false);
        return EncodePoint(ScalarMult(BasePoint, scalar));
    }

    /// <summary>Produces a 64-byte Ed25519 signature over <paramref name="message"/> with the private seed.</summary>
    public static byte[] Sign(ReadOnlySpan<byte> message, ReadOnlySpan<byte> privateSeed32)
    {
        if (privateSeed32.Length != 32)
        {
            throw new ArgumentException("Ed25519 private seed must be 32 bytes.", nameof(privateSeed32));
        }

        // The key is derived again here because the public key is part of the challenge hash.
        var sk = SHA512.HashData(privateSeed32);
        sk[0] &= 0xF8;
        sk[31] &= 0x7F;
        sk[31] |= 0x40;
        var scalar = new BigInteger(sk.AsSpan(0, 32), isUnsigned: true, isBigEndian: false);
        var publicKey = EncodePoint(ScalarMult(BasePoint, scalar));

        // r = H(sk[32..64] ‖ message) mod L, derived from the nonce half of the hashed seed.
        var nonceKey = new byte[32 + message.Length];
        // The nonce depends only on the seed's hash and the message, so signing the same message
        // twice gives the same signature.
        Buffer.BlockCopy(sk, 32, nonceKey, 0, 32);
        message.CopyTo(nonceKey.AsSpan(32));
        var nonceHash = SHA512.HashData(nonceKey);
        var rRaw = new BigInteger(nonceHash, isUnsigned: true, isBigEndian: false);
        // The 512-bit hash is reduced into [0, L).
        var r = Mod(rRaw, L);
        var R = ScalarMult(BasePoint, r);

        // s = (r + H(R ‖ A ‖ message) · scalar) mod L.
        var Renc = EncodePoint(R);
        var chall = new byte[64 + message.Length];
        Buffer.BlockCopy(Renc, 0, chall, 0, 32);
        Buffer.BlockCopy(publicKey, 0, chall, 32, 32);
        message.CopyTo(chall.AsSpan(64));
        var ch = SHA512.HashData(chall);
        var c = Mod(new BigInteger(ch, isUnsigned: true, isBigEndian: false), L);
        var s = Mod(r + c * scalar, L);

        // s < L < 2^253, so it fits in 32 bytes and shorter output is zero-padded. The signature
        // layout is R followed by s.
        var sigBuf = s.ToByteArray(isUnsigned: true, isBigEndian: false);
        var sig = new byte[64];
        Buffer.BlockCopy(Renc, 0, sig, 0, 32);
        Buffer.BlockCopy(sigBuf, 0, sig, 32, Math.Min(32, sigBuf.Length));
        return sig;
    }

    /// <summary>Verifies a 64-byte Ed25519 signature over <paramref name="message"/> with the 32-byte public key.</summary>
    public static bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> publicKey)
    {
        if (signature.Length != 64 || publicKey.Length != 32)
        {
            return false;
        }

        var s = new BigInteger(signature[32..64], isUnsigned: true, isBigEndian: false);
        // Only s in [0, L) is accepted, which rejects non-canonical s values.
        if (s < 0 || s >= L)
        {
            return false;
        }

        if (!TryDecodePoint(publicKey, out var A))
        {
            return false;
        }

        // The raw R bytes, not a re-encoding, go into the hash, matching what Sign hashed.
        var Renc = signature[..32];
        if (!TryDecodePoint(Renc, out var R))
        {
            return false;
        }

        // c = H(R ‖ A ‖ message) mod L.
        var chall = new byte[64 + message.Length];
        Renc.CopyTo(chall.AsSpan(0, 32));
        publicKey.CopyTo(chall.AsSpan(32, 32));
        message.CopyTo(chall.AsSpan(64));
        var ch = SHA512.HashData(chall);
        var c = new BigInteger(ch, isUnsigned: true, isBigEndian: false);
        var cScalar = Mod(c, L);

        // Verify s·B = R + c·A by comparing canonical encodings.
        var lhs = EncodePoint(ScalarMult(BasePoint, s));
        var rhs = EncodePoint(Add(R, ScalarMult(A, cScalar)));
        // EncodePoint normalises both sides, so equal encodings mean equal points.
        return CryptographicOperations.FixedTimeEquals(lhs, rhs);
    }
}
