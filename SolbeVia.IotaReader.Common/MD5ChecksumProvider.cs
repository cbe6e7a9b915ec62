using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SolbeVia.IotaReader.Common
{
  public class MD5ChecksumProvider : IChecksumProvider
  {
    /// <summary>
    /// Lower-case hex MD5 of the UTF-8 text.
    /// </summary>
    public string Compute(string text)
    {
      using (var md5 = MD5.Create())
      {
        return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
      }
    }
  }
}
