/*
 * Checks that Encrypt writes a four-byte length ahead of the UTF-8 bytes and XORs each byte with
 * the previous output byte, starting from 171, and that Decrypt turns the bytes after the prefix
 * back into the text.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace KasaLib.Tests
{
    public class XorEncryptionTests
    {
        [Fact]
        public void EncryptPrefixesByteLengthAndDecryptGivesTextBack()
        {
            // The ü takes two bytes in UTF-8, so the prefix must count bytes, not characters.
            string text = "{\"alias\":\"Küche\"}";
            byte[] plain = Encoding.UTF8.GetBytes(text);

            byte[] framed = XorEncryption.Encrypt(text);

            Assert.Equal(new byte[] { 0, 0, 0, (byte)plain.Length }, framed.Take(4).ToArray());
            Assert.Equal(plain.Length + 4, framed.Length);
            Assert.Equal((byte)(171 ^ plain[0]), framed[4]);
            Assert.Equal((byte)(framed[4] ^ plain[1]), framed[5]);
            Assert.Equal(text, XorEncryption.Decrypt(framed.Skip(4).ToArray()));
        }
    }
}
