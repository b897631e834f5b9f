using System;
using System.IO;
using System.Security.Cryptography;
using Common.Encryption;
using Xunit;

namespace Tests.Common
{
    public class EncryptionTests : IDisposable
    {
        private readonly string _path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_path);
        }

        [Fact]
        public void EncryptedFileReadsBackAsWritten()
        {
            // Å checks that non-ASCII text survives the round trip.
            Encryption.WriteRhEncryptedFile(_path, "Port=8010\nName=Å", "pw");

            Assert.True(Encryption.IsFileRhEncrypted(_path));
            Assert.DoesNotContain("Port", File.ReadAllText(_path));
            Assert.Equal("Port=8010\nName=Å", Encryption.ReadRhEncryptedFile(_path, "pw"));
        }

        [Fact]
        public void PlainFileIsEncryptedInPlace()
        {
            File.WriteAllText(_path, "{\"a\":1}");
            Assert.False(Encryption.IsFileRhEncrypted(_path));

            // The file is overwritten in place, not copied.
            Encryption.RhEncryptFile(_path, "pw");

            Assert.True(Encryption.IsFileRhEncrypted(_path));
            Assert.Equal("{\"a\":1}", Encryption.ReadRhEncryptedFile(_path, "pw"));
        }

        [Fact]
        public void WrongPasswordFails()
        {
            Encryption.WriteRhEncryptedFile(_path, "secret", "pw");

            // A wrong password throws rather than returning garbled text.
            Assert.Throws<CryptographicException>(() => Encryption.ReadRhEncryptedFile(_path, "other"));
        }
    }
}
