using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace SolbeVia.IotaReader.Common
{
  public class WebClient : IWebRequest
  {
    /// <summary>
    /// Throws WebException when the server can't be reached or answers with an error status.
    /// </summary>
    public async Task<byte[]> PostAsync(string url, string body)
    {
      using (var client = new System.Net.WebClient())
      {
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        return await client.UploadDataTaskAsync(url, Encoding.UTF8.GetBytes(body));
      }
    }
  }
}
