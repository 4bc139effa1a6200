/*
 * Wraps a stream's bytes in a signed container and unwraps them again. Encrypt hashes the
 * plaintext with SHA-1, subtracts the repeating key bytes modulo 256, and writes signature, 4-byte
 * length, hash and data into a new MemoryStream. Decrypt checks the signature and total length,
 * adds the key bytes back, and compares the SHA-1 of the result with the stored hash before
 * overwriting the given stream. Any failed check only shows a message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace RenderFarm.ZCrypt
{
    internal class ZCrypter
    {
        private const string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
        private const string Sign = "ZCrypt";
        /// <summary>
        /// SHA-1 digests are 20 bytes, which fixes the size of the hash field in the header.
        /// </summary>
        private const int HashLen = 20;

        public void Decrypt(Stream stream)
        {
            long len = stream.Length;
            // The header is 6 signature bytes plus 4 length bytes plus 20 hash bytes, so a stream
            // under 30 bytes cannot hold it.
            if (len < Sign.Length + 4 + HashLen)
            {
                MessageBox.Show("Данные невозможно извлечь");
                return;
            }

            stream.Seek(0, SeekOrigin.Begin);
            var sign = new byte[Sign.Length];
            stream.Read(sign, 0, Sign.Length);
            if (Encoding.UTF8.GetString(sign) != Sign)
            {
                MessageBox.Show("Данные невозможно извлечь");
                return;
            }

            var length = new byte[4];
            stream.Read(length, 0, 4);
            var datalength = BitConverter.ToInt32(length, 0);
            // The total must equal 30 plus the payload length; for example, 100 payload bytes need
            // a 130-byte stream.
            if (len != Sign.Length + 4 + HashLen + datalength)
            {
                MessageBox.Show("Часть данных утеряна. Дальнейшая расшифровка невозможна");
                return;
            }

            var hash = new byte[HashLen];
            stream.Read(hash, 0, HashLen);

            var bytes = new byte[datalength];
            stream.Read(bytes, 0, datalength);

            var encKey = Encoding.UTF8.GetBytes(EncryptionKey);

            // Adding the key byte undoes Encrypt's subtraction. For plaintext 10 and key byte 200,
            // Encrypt stores (256+10-200)%256=66, and this step gives (66+200)%256=10.
            for (var i = 0; i < datalength; i++)
                bytes[i] = (byte)((bytes[i] + encKey[i % encKey.Length]) % 256);

            if (!SHA1.Create().ComputeHash(bytes).SequenceEqual(hash))
            {
                MessageBox.Show("Целостность данных для расшифровки нарушена");
                return;
            }

            // Truncating first drops the header, so the stream ends up holding only the plaintext.
            stream.SetLength(0);
            stream.Write(bytes, 0, bytes.Length);
        }

        public Stream Encrypt(Stream stream)
        {
            if (stream.Length == 0)
            {
                MessageBox.Show("Данные для шифрования не найдены");
            }

            stream.Seek(0, SeekOrigin.Begin);
            var len = stream.Length;
            var bytes = new byte[len];
            var sign = Encoding.UTF8.GetBytes(Sign);
            // The hash covers the plaintext read from position 0, before the key is applied.
            var hash = SHA1.Create().ComputeHash(stream);

            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(bytes, 0, bytes.Length);

            var encKey = Encoding.UTF8.GetBytes(EncryptionKey);

            for (var i = 0; i < len; i++)
                bytes[i] = (byte)((256 + bytes[i] - encKey[i % encKey.Length]) % 256);

            // The container is built in a new MemoryStream, and the caller's stream is not written
            // to.
            stream = new MemoryStream();
            stream.Write(sign, 0, Sign.Length);
            var tmpLength = BitConverter.GetBytes((int)len);
            stream.Write(tmpLength, 0, 4);
            stream.Write(hash, 0, HashLen);
            stream.Write(bytes, 0, bytes.Length);

            return stream;
        }
    }
}
