/*
 * Checks PayloadEd25519 against the RFC 8032 vector: the derived public key and signature must
 * match exactly and must verify. Verification must fail for a changed message and for a
 * non-canonical S.
 */
using System;
using System.Numerics;
using Xunit;

namespace Quadessa.PayloadRuntime.Tests
{
    public class Ed25519Tests
    {
        /// <summary>RFC 8032, section 7.1, TEST 2 (one-byte message 0x72).</summary>
        [Fact]
        public void SignsAndVerifiesTheRfc8032VectorAndRefusesForgeries()
        {
            var seed = Convert.FromHexString("4ccd089b28ff96da9db6c346ec114e0f5b8a319f35aba624da8cf6ed4fb8a6fb");
            var message = new byte[] { 0x72 };

            var publicKey = PayloadEd25519.GetPublicKey(seed);
            var signature = PayloadEd25519.Sign(message, seed);

            Assert.Equal("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c", Convert.ToHexStringLower(publicKey));
            Assert.Equal(
                "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00",
                Convert.ToHexStringLower(signature));
            Assert.True(PayloadEd25519.Verify(message, signature, publicKey));
            // Changing the single message byte from 0x72 to 0x73 must break verification.
            Assert.False(PayloadEd25519.Verify(new byte[] { 0x73 }, signature, publicKey));

            // S + L is the same scalar mod L, so only the S < L rule refuses it.
            var l = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            // S is the second half of the signature, bytes 32 to 63, read as a little-endian
            // unsigned integer.
            var s = new BigInteger(signature.AsSpan(32), isUnsigned: true, isBigEndian: false);
            // R stays intact in the clone. S + L is below 2L, which is under 2^254, so its bytes
            // fit in the 32-byte S half.
            var malleated = (byte[])signature.Clone();
            (s + l).ToByteArray(isUnsigned: true, isBigEndian: false).CopyTo(malleated, 32);
            Assert.False(PayloadEd25519.Verify(message, malleated, publicKey));
        }
    }
}
