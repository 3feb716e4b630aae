/*
 * Turns a Base32 license key into a License. The key is decoded to bytes and put through RSA
 * public-key exponentiation. The result is checked for length and trailing padding, then parsed
 * into id, type and feature flags. Rejected keys raise InvalidLicenseKeyException with a message
 * naming the failed check. Feature flags are cut down to the values LicenseFeatures defines,
 * unless the key grants All.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using ObriRo.Exceptions;
using ObriRo.Helpers;

namespace ObriRo.Accessors
{
    public class LicenseDecoder : ILicenseDecoder
    {
        public License DecodeLicense(string licenseKey)
        {
            // Decrypted layout: 21 bytes of license data, then 4 padding bytes.
            const int expectedPlainBufferLength = 25;
            const int expectedSerializedLicenseLength = 21;
            const int expectedPaddingLength = 4;
            byte[] encryptedBuffer;
            try
            {
                encryptedBuffer = Base32Helper.FromBase32String(licenseKey);
            }
            catch (ArgumentException)
            {
                throw new InvalidLicenseKeyException("Invalid license key. Converting from Base32 failed");
            }

            var decryptedBuffer = Decrypt(encryptedBuffer);
            if (decryptedBuffer.Length != expectedPlainBufferLength)
            {
                throw new InvalidLicenseKeyException("Invalid license key. Wrong key length");
            }

            // The padding must be the bytes 1, 2, 3, 4 at indexes 21-24.
            var expectedLicensePadding = Enumerable.Range(1, expectedPaddingLength).Select(t => (byte)t).ToList();
            if (!decryptedBuffer.Skip(expectedSerializedLicenseLength).SequenceEqual(expectedLicensePadding))
            {
                throw new InvalidLicenseKeyException("Invalid license key. Wrong padding");
            }

            var serializedLicense = decryptedBuffer.Take(expectedSerializedLicenseLength).ToArray();
            return Deserialize(serializedLicense);
        }

        private byte[] Decrypt(byte[] encryptedBuffer)
        {
            // The buffer is read as little-endian two's complement, so its last byte is the most
            // significant.
            var cipherText = new BigInteger(encryptedBuffer);
            var modulus = BigIntegerFromStringFormat(
                "00:c7:2e:bb:2b:de:96:a6:7c:e1:55:40:22:e1:59:d1:5d:1d:86:c2:e6:41:4b:4e:f9:e2:5b");
            var exponent = new BigInteger(65537);
            // Exponent 65537 with the embedded modulus is the RSA public-key operation.
            var plainText = BigInteger.ModPow(cipherText, exponent, modulus);
            // ToByteArray is little-endian and minimal. A valid plaintext ends in padding byte 4,
            // a nonzero top byte below 0x80, so it comes back as exactly 25 bytes.
            return plainText.ToByteArray();
        }

        private BigInteger BigIntegerFromStringFormat(string stringNum)
        {
            return BigInteger.Parse(stringNum.Replace(":", ""), NumberStyles.HexNumber);
        }

        private License Deserialize(byte[] buffer)
        {
            const int expectedSerializedLicenseLength = 21;
            const int startIndexOfLicenseId = 0;
            const int licenseTypeOffset = 4;
            const int licenseFeaturesOffset = 18;

            if (buffer.Length != expectedSerializedLicenseLength)
            {
                throw new InvalidLicenseKeyException("Invalid license key. Wrong decrypted key length");
            }

            // Layout: bytes 0-3 hold the id (BitConverter, machine byte order), byte 4 the type,
            // and bytes 18-19 the feature flags; bytes 5-17 and 20 are not read.
            var licenseNumber = BitConverter.ToUInt32(buffer, startIndexOfLicenseId);

            var licenseType = buffer[licenseTypeOffset];
            // A type byte with no matching LicenseType value rejects the key.
            if (!Enum.IsDefined(typeof(LicenseType), (int)licenseType))
            {
                throw new InvalidLicenseKeyException("type");
            }

            var licenseTypeEnum = (LicenseType)Enum.ToObject(typeof(LicenseType), licenseType);
            var licenseFeatures = (LicenseFeatures)BitConverter.ToUInt16(buffer, licenseFeaturesOffset);

            // If a license supports all features, the license features should not be taken into account.
            // The user should automatically have all features enabled.
            // Also, in the future we may add additional features that will still need to be all enabled.
            if (!licenseFeatures.Equals(LicenseFeatures.All))
            {
                var knownLicenseFeatures = GetKnownLicenseFeatures();
                licenseFeatures = IntersectLicenseFeatures(licenseFeatures, knownLicenseFeatures);
            }

            return new License()
            {
                Id = licenseNumber,
                Type = licenseTypeEnum,
                EnabledFeatures = licenseFeatures
            };
        }

        /// <summary>
        /// ORs every defined LicenseFeatures value except All into one mask of known flags.
        /// </summary>
        private LicenseFeatures GetKnownLicenseFeatures()
        {
            var knownLicenseFeatures = LicenseFeatures.None;
            foreach (LicenseFeatures licenseFeature in Enum.GetValues(typeof(LicenseFeatures)))
            {
                if (!licenseFeature.Equals(LicenseFeatures.All))
                {
                    knownLicenseFeatures |= licenseFeature;
                }
            }
            return knownLicenseFeatures;
        }

        private LicenseFeatures IntersectLicenseFeatures(params LicenseFeatures[] features)
        {
            if (!features.Any())
            {
                return LicenseFeatures.None;
            }
            // ANDs all arguments starting from 0xFFFF, and returns None when given none; e.g. key
            // flags 0x0007 against a known mask of 0x0003 give 0x0003.
            return features.Aggregate((LicenseFeatures)0xFFFF, (current, licenseFeature) => current & licenseFeature);
        }
    }
}
