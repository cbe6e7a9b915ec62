using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeVia.IotaReader.Common
{
  public class BackendSessionManager : IBackendSessionManager
  {
    private readonly IBackendProxy _backendProxy;
    private readonly TimeSpan _expiration;
    private Timer _timer;

    public BackendSessionManager(IBackendProxy backendProxy, string username, string password, TimeSpan expiration)
    {
      _backendProxy = backendProxy;
      Username = username;
      Password = password;
      _expiration = expiration;
    }

    public string Username { get; set; }
    public string Password { get; set; }
    public Languages SelectedLanguage { get; set; }
    public SessionToken Session { get; set; }

    public async Task RefreshSession()
    {
      Session = await _backendProxy.LoginAsync(Username, Password);
    }

    /// <summary>
    /// Logs in again at half the session's lifetime, so the session never expires while in use.
    /// A later Start replaces the earlier timer.
    /// </summary>
    public void Start()
    {
      var period = TimeSpan.FromTicks(_expiration.Ticks / 2);
      if (_timer != null)
        _timer.Dispose();
      _timer = new Timer(state => RefreshSession(), null, period, period);
    }
  }
}
