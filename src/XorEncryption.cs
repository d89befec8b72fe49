using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace KasaLib
{
    public class XorEncryption
    {
        private const byte INITIALIZATION_VECTOR = 171; // 0xAB

        /// <summary>
        /// Yields the encrypted bytes one at a time, each XOR-chained to the one before.
        /// </summary>
        private static IEnumerable<byte> XorPayload(byte[] unencrypted)
        {
            // Each output byte is the previous output XOR the input, starting from 171; e.g. input
            // 0x01 gives 0xAA.
            byte key = INITIALIZATION_VECTOR;
            foreach (var i in unencrypted)
            {
                key ^= i;
                yield return key;
            }
        }

        /// <summary>
        /// Encrypts a request string by encoding it and prefixing it with a 4-byte length.
        /// </summary>
        public static byte[] Encrypt(string request)
        {
            byte[] requestBytes = Encoding.UTF8.GetBytes(request);
            // Length prefix is big-endian and counts UTF-8 bytes, not characters.
            byte[] lengthPrefix = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(requestBytes.Length));

            var encryptedBytes = XorPayload(requestBytes);

            byte[] encryptedRequest = new byte[lengthPrefix.Length + requestBytes.Length];
            Buffer.BlockCopy(lengthPrefix, 0, encryptedRequest, 0, lengthPrefix.Length);

            int writeIndex = lengthPrefix.Length;
            foreach (var encryptedByte in encryptedBytes)
            {
                encryptedRequest[writeIndex++] = encryptedByte;
            }

            return encryptedRequest;
        }

        /// <summary>
        /// Yields the decrypted bytes one at a time, undoing the XOR chain.
        /// </summary>
        private static IEnumerable<byte> XorEncryptedPayload(byte[] ciphertext)
        {
            byte key = INITIALIZATION_VECTOR;
            foreach (var i in ciphertext)
            {
                // Reverses the chain: each plain byte is this cipher byte XOR the previous cipher
                // byte, with 171 before the first.
                byte unencryptedByte = (byte)(key ^ i);
                key = i;
                yield return unencryptedByte;
            }
        }

        /// <summary>
        /// Decrypts a ciphertext byte array and returns a UTF-8 string representation.
        /// </summary>
        public static string Decrypt(byte[] ciphertext)
        {
            // Expects no length prefix; a 4-byte prefix from Encrypt would decode as four stray
            // characters.
            List<byte> unencryptedBytes = new List<byte>(ciphertext.Length);

            foreach (var unencryptedByte in XorEncryptedPayload(ciphertext))
            {
                unencryptedBytes.Add(unencryptedByte);
            }

            return Encoding.UTF8.GetString(unencryptedBytes.ToArray());
        }
    }
}
