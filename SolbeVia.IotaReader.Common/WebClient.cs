using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace SolbeVia.IotaReader.Common
{
  public class WebClient : IWebRequest
  {
    /// <summary>
    /// Throws WebException when the server can't be reached or answers with an error status.
    /// It runs on the thread pool: the client's own asynchronous calls finish through the caller's
    /// synchronization context, which a caller that blocks on the task holds up for ever.
    /// </summary>
    public Task<byte[]> PostAsync(string url, string body)
    {
      return Task.Run(() =>
      {
        using (var client = new System.Net.WebClient())
        {
          client.Headers[HttpRequestHeader.ContentType] = "application/json";
          return client.UploadData(url, Encoding.UTF8.GetBytes(body));
        }
      });
    }
  }
}
