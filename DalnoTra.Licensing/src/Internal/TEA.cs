/*
 * Encrypts and decrypts with TEA on 64-bit blocks under a key of four 32-bit words, with y in the
 * low half of a block and z in the high half. Byte arrays become blocks and turn back into bytes
 * through BitUtils. EnvelopeSeal appends a hash of the plaintext, pads to a multiple of 8 and
 * encrypts. EnvelopeOpen decrypts and returns the data only when the stored hash matches a fresh
 * one.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace DalnoTra.Licensing.Internal
{
    /// <summary>
    /// TEA encryption and decryption helper class
    /// </summary>
    internal class TEA
    {
        private const int numRounds = 32;
        private const UInt32 delta = 0x9e3779b9;
        /// <summary>
        /// Equals delta times numRounds truncated to 32 bits, which is the value sum holds after
        /// Encipher, so Decipher starts there and steps back.
        /// </summary>
        private const UInt32 decipherSum = 0xc6ef3720;

        public static UInt64 Encipher(UInt64 data, UInt32[] key)
        {
            UInt32 y = (UInt32)data, z = (UInt32)(data >> 32), sum = 0;
            int residual = numRounds;

            while (residual-- > 0)
            {
                // Since + binds tighter than ^ in C#, each term is (shift mix plus the other half)
                // xor (sum plus a key word). y uses key word sum & 3, and z, after sum advances,
                // uses (sum >> 11) & 3.
                y += ((z << 4) ^ (z >> 5)) + z ^ sum + key[sum & 3];
                sum += delta;
                z += ((y << 4) ^ (y >> 5)) + y ^ sum + key[(sum >> 11) & 3];
            }

            return (UInt64)y + (((UInt64)z) << 32);
        }

        public static UInt64 Decipher(UInt64 data, UInt32[] key)
        {
            UInt32 y = (UInt32)data, z = (UInt32)(data >> 32), sum = decipherSum;
            int residual = numRounds;

            while (residual-- > 0)
            {
                // Rounds run backward, undoing z before y with sum stepped back between them, so
                // each subtraction sees the same sum as its addition did.
                z -= ((y << 4) ^ (y >> 5)) + y ^ sum + key[(sum >> 11) & 3];
                sum -= delta;
                y -= ((z << 4) ^ (z >> 5)) + z ^ sum + key[sum & 3];
            }

            return (UInt64)y + (((UInt64)z) << 32);
        }

        public static byte[] Encipher(byte[] data, UInt32[] key)
        {
            UInt64[] input = BitUtils.BytesToLongs(data),
                     output = new UInt64[input.Length];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = TEA.Encipher(input[i], key);
            }

            return BitUtils.LongsToBytes(output);
        }

        public static byte[] Decipher(byte[] data, UInt32[] key)
        {
            UInt64[] input = BitUtils.BytesToLongs(data),
                     output = new UInt64[input.Length];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = TEA.Decipher(input[i], key);
            }

            return BitUtils.LongsToBytes(output);
        }

        public static UInt32[] CreateKey(byte[] data)
        {
            // The key is the 16-byte MD5 digest of data split into words by BitUtils.BytesToInts.
            return BitUtils.BytesToInts(MD5.Create().ComputeHash(data));
        }

        public static byte[] EnvelopeSeal(byte[] src, UInt32[] key)
        {
            byte[] md5 = Hashing.MD5(src);
            // Rounds up to a multiple of 8 with zero padding: a 10-byte source plus 16 hash bytes
            // is 26, padded to 32.
            int unencrypted = src.Length + md5.Length,
                encryptedSize = (unencrypted + 7) & ~7;
            byte[] unencryptedArr = new byte[encryptedSize];

            src.CopyTo(unencryptedArr, 0);
            md5.CopyTo(unencryptedArr, src.Length);

            return Encipher(unencryptedArr, key);
        }

        public static byte[] EnvelopeOpen(byte[] src, UInt32[] key, int rawSize)
        {
            // Takes rawSize bytes as data and the 16 bytes right after them as the stored digest.
            byte[] decrypted = Decipher(src, key),
                   output = BitUtils.Subset(decrypted, 0, rawSize),
                   envMd5 = BitUtils.Subset(decrypted, rawSize, 16),
                   outMd5 = Hashing.MD5(output);

            if (!BitUtils.ArraysEqual(envMd5, outMd5))
            {
                throw new Exception("invalid envelope");
            }

            return output;
        }

        public static byte[] EnvelopeOpen(byte[] src, UInt32[] key)
        {
            // Up to 7 padding bytes hide the data length, so lengths from src.Length - 23 to
            // src.Length - 16 are tried in turn. A 32-byte envelope tries 9 through 16, and a
            // 10-byte source matches at 10.
            int expectedSize = src.Length - 16,
                minSize = expectedSize - 7;
            byte[] decoded;

            for (int sz = minSize; sz <= expectedSize; sz++)
            {
                try
                {
                    decoded = EnvelopeOpen(src, key, sz);
                }
                catch (Exception)
                {
                    // A failed hash check throws, and here that only moves on to the next length.
                    continue;
                }

                return decoded;
            }

            throw new Exception("invalid envelope");
        }
    }
}
