namespace Common.Encryption
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Encrypts a text file in place with AES under a key derived from a password (PBKDF2), and
    /// signs it with HMAC-SHA256 so that a wrong password is refused. An encrypted file starts with
    /// a fixed header, which is how it is told from a plain one.
    /// </summary>
    public static class Encryption
    {
        private static readonly byte[] Header = Encoding.ASCII.GetBytes("RHENC1");
        private const int SaltSize = 16;
        private const int MacSize = 32;

        public static bool IsFileRhEncrypted(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            return data.Length >= Header.Length && data.Take(Header.Length).SequenceEqual(Header);
        }

        public static void RhEncryptFile(string path, string password)
        {
            WriteRhEncryptedFile(path, File.ReadAllText(path), password);
        }

        public static void WriteRhEncryptedFile(string path, string text, string password)
        {
            byte[] salt = new byte[SaltSize];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            using (Aes aes = CreateAes(password, salt, out byte[] macKey))
            using (MemoryStream output = new MemoryStream())
            {
                aes.GenerateIV();
                output.Write(Header, 0, Header.Length);
                output.Write(salt, 0, salt.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    output.Write(cipher, 0, cipher.Length);
                }
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                {
                    byte[] body = output.ToArray();
                    output.Write(hmac.ComputeHash(body), 0, MacSize);
                }
                File.WriteAllBytes(path, output.ToArray());
            }
        }

        public static string ReadRhEncryptedFile(string path, string password)
        {
            byte[] data = File.ReadAllBytes(path);
            if (!IsFileRhEncrypted(path) || data.Length < Header.Length + SaltSize + 16 + MacSize)
            {
                throw new CryptographicException("The file is not encrypted: " + path);
            }
            byte[] salt = data.Skip(Header.Length).Take(SaltSize).ToArray();
            using (Aes aes = CreateAes(password, salt, out byte[] macKey))
            {
                int ivOffset = Header.Length + SaltSize;
                int bodyLength = data.Length - MacSize;
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                {
                    if (!hmac.ComputeHash(data, 0, bodyLength).SequenceEqual(data.Skip(bodyLength)))
                    {
                        throw new CryptographicException("The password does not open " + path);
                    }
                }
                aes.IV = data.Skip(ivOffset).Take(aes.BlockSize / 8).ToArray();
                int cipherOffset = ivOffset + aes.IV.Length;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, cipherOffset, bodyLength - cipherOffset));
                }
            }
        }

        private static Aes CreateAes(string password, byte[] salt, out byte[] macKey)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256))
            {
                Aes aes = Aes.Create();
                aes.Key = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
                return aes;
            }
        }
    }
}
