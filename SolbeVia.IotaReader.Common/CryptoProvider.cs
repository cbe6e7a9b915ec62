using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SolbeVia.IotaReader.Common
{
  /// <summary>
  /// Symmetric data is AES-256-CBC under the SHA-256 of the given key, with the random IV in front.
  /// The private key (RSA, XML form) comes from the server under the user's password; each book's
  /// key is encrypted with RSA-OAEP for the user, and its chapters with that book key.
  /// </summary>
  public class CryptoProvider : ICryptoProvider
  {
    private const int IV_LENGTH = 16;
    private readonly IBackendSessionManager _sessionManager;

    public CryptoProvider(IBackendSessionManager sessionManager)
    {
      _sessionManager = sessionManager;
    }

    private static Aes CreateAes(byte[] key)
    {
      var aes = Aes.Create();
      using (var sha = SHA256.Create())
        aes.Key = sha.ComputeHash(key);
      return aes;
    }

    public byte[] Encrypt(byte[] data, byte[] key)
    {
      using (var aes = CreateAes(key))
      using (var encryptor = aes.CreateEncryptor())
        return aes.IV.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray();
    }

    public byte[] Decrypt(byte[] data, byte[] key)
    {
      using (var aes = CreateAes(key))
      {
        aes.IV = data.Take(IV_LENGTH).ToArray();
        using (var decryptor = aes.CreateDecryptor())
          return decryptor.TransformFinalBlock(data, IV_LENGTH, data.Length - IV_LENGTH);
      }
    }

    public byte[] DecryptPrivateKey(byte[] data)
    {
      return Decrypt(data, Encoding.UTF8.GetBytes(_sessionManager.Password));
    }

    public byte[] DecryptEpubKey(byte[] data, byte[] privateKey)
    {
      using (var rsa = new RSACryptoServiceProvider())
      {
        rsa.FromXmlString(Encoding.UTF8.GetString(privateKey));
        return rsa.Decrypt(data, true);
      }
    }

    public byte[] DecryptChapter(byte[] data, byte[] epubKey)
    {
      return Decrypt(data, epubKey);
    }
  }
}
