using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeVia.IotaReader.Common
{
  /// <summary>
  /// Talks to the book server: every call is a POST of a JSON object to address + action, with the
  /// checksum of the body and the salt in the query, and the answer is JSON or raw bytes.
  /// No await comes back to the caller's synchronization context: the views block on these tasks.
  /// </summary>
  public class BackendProxy : IBackendProxy
  {
    private readonly IWebRequest _webRequest;
    private readonly IChecksumProvider _checksumProvider;
    private readonly string _address;
    private readonly string _platform;
    private readonly string _salt;

    public BackendProxy(IWebRequest webRequest, IChecksumProvider checksumProvider, string address, string platform, string salt)
    {
      _webRequest = webRequest;
      _checksumProvider = checksumProvider;
      _address = address.TrimEnd('/') + "/";
      _platform = platform;
      _salt = salt;
    }

    private Task<byte[]> PostAsync(string action, SessionToken session, JObject parameters = null)
    {
      parameters = parameters ?? new JObject();
      parameters["platform"] = _platform;
      parameters["token"] = session == null ? null : session.Token;
      var body = parameters.ToString(Formatting.None);
      return _webRequest.PostAsync(_address + action + "?checksum=" + _checksumProvider.Compute(body + _salt), body);
    }

    private async Task<T> PostAsync<T>(string action, SessionToken session)
    {
      var data = await PostAsync(action, session).ConfigureAwait(false);
      return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
    }

    /// <summary>
    /// A refusal from the server gives a session with the user name and no token; no answer at all
    /// gives an empty session, which the login treats as offline.
    /// </summary>
    public async Task<SessionToken> LoginAsync(string username, string password)
    {
      try
      {
        var data = await PostAsync("login", null, new JObject { { "username", username }, { "password", password } }).ConfigureAwait(false);
        var reply = JObject.Parse(Encoding.UTF8.GetString(data));
        StaticSession.UserId = (string)reply["userId"];
        StaticSession.Username = username;
        return new SessionToken { Token = (string)reply["token"], Username = username };
      }
      catch (WebException ex)
      {
        return ex.Response == null ? new SessionToken() : new SessionToken { Username = username };
      }
    }

    public async Task<IEnumerable<ProductType>> GetProductTypesAsync(SessionToken session)
    {
      return await PostAsync<List<ProductType>>("producttypes", session).ConfigureAwait(false);
    }

    public async Task<IEnumerable<Folder>> GetFoldersAsync(SessionToken session)
    {
      return await PostAsync<List<Folder>>("folders", session).ConfigureAwait(false);
    }

    public async Task<IEnumerable<LibraryItem>> GetLibrariesAsync(SessionToken session)
    {
      return await PostAsync<List<LibraryItem>>("library", session).ConfigureAwait(false);
    }

    public async Task GetCoverImageAsync(LibraryItem item, string publisher = null)
    {
      item.CoverImage = await PostAsync("cover", null, new JObject { { "id", item.Id }, { "publisher", publisher } }).ConfigureAwait(false);
    }

    public Task<byte[]> DownloadProductAsync(LibraryItem item, SessionToken session)
    {
      return PostAsync("download", session, new JObject { { "id", item.Id } });
    }

    public Task<byte[]> GetPrivateKeyAsync(SessionToken session)
    {
      return PostAsync("privatekey", session);
    }

    public async Task<bool> LogoutAsync(SessionToken session)
    {
      try
      {
        await PostAsync("logout", session).ConfigureAwait(false);
        return true;
      }
      catch (WebException)
      {
        return false;
      }
    }

    /// <summary>
    /// "version;installer" from the server, or an empty string when it can't be had.
    /// </summary>
    public async Task<string> GetLatestVersionNumber(SessionToken session)
    {
      try
      {
        return Encoding.UTF8.GetString(await PostAsync("version", session).ConfigureAwait(false));
      }
      catch (WebException)
      {
        return string.Empty;
      }
    }

    public async Task<IEnumerable<ProcessName>> GetBlacklistedProcessesAsync()
    {
      return await PostAsync<List<ProcessName>>("processes", null).ConfigureAwait(false);
    }
  }
}
