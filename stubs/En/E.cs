// Stand-in for the library that FENLARIAEncrypt wraps (En.E): encrypts the XML text for a product and writes it to a file.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace En
{
    public static class E
    {
        public enum Status
        {
            Ok = 0,
            MalformedXml = 1,
            EmptyProductId = 2,
            WriteFailed = 3
        }

        // AES with the SHA-256 of productId as key; the random IV is written first.
        public static Status Write(string xml, string outputFullFilename, string productId)
        {
            try
            {
                new XmlDocument().LoadXml(xml);
            }
            catch (XmlException)
            {
                return Status.MalformedXml;
            }
            if (string.IsNullOrEmpty(productId))
            {
                return Status.EmptyProductId;
            }

            byte[] data;
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(productId));
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] text = Encoding.UTF8.GetBytes(xml);
                        crypto.Write(text, 0, text.Length);
                    }
                    data = output.ToArray();
                }
            }

            try
            {
                File.WriteAllBytes(outputFullFilename, data);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return Status.WriteFailed;
            }
            return Status.Ok;
        }
    }
}
