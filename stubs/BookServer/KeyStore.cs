// Stand-in for the book server: each user's RSA key and each book's AES key, made on first need
// and kept as files so they stay the same across restarts.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BookServer
{
    internal class KeyStore
    {
        private readonly string _folder;
        private readonly object _lock = new object();

        public KeyStore(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        /// <summary>The user's RSA key pair in XML form, private parts included.</summary>
        public string UserKey(string userId)
        {
            return Encoding.UTF8.GetString(Load("user-" + userId + ".xml", () =>
            {
                using (var rsa = new RSACryptoServiceProvider(1024))
                    return Encoding.UTF8.GetBytes(rsa.ToXmlString(true));
            }));
        }

        public byte[] BookKey(int itemId)
        {
            return Load("book-" + itemId + ".key", () =>
            {
                var key = new byte[32];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(key);
                return key;
            });
        }

        /// <summary>RSA-OAEP encryption of the data for the user's public key.</summary>
        public byte[] EncryptForUser(string userId, byte[] data)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(UserKey(userId));
                return rsa.Encrypt(data, true);
            }
        }

        private byte[] Load(string name, Func<byte[]> create)
        {
            var path = Path.Combine(_folder, name);
            lock (_lock)
            {
                if (!File.Exists(path))
                    File.WriteAllBytes(path, create());
                return File.ReadAllBytes(path);
            }
        }
    }
}
