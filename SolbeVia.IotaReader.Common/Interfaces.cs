/*
 * Contracts between the reader's parts. IBackendProxy and IWebRequest carry the server calls, and
 * IBackendSessionManager holds the credentials and current token. ICryptoProvider decrypts
 * downloaded content, and IRepository stores the library locally. The smaller interfaces cover
 * threading, device identity, saved settings, table-of-contents parsing and checksums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace SolbeVia.IotaReader.Common
{
  public interface IKernel
  {
    T Get<T>();
    IEnumerable<T> GetAll<T>();
    void Load(params object[] modules);
  }

  public interface IRepository
  {
    Task SaveAsync<T>(T entity) where T : class;
    Task SaveAsync<T>(T entity, string line, bool isLine) where T : class;
    Task DeleteAsync<T>(T entity) where T : class;
    Task<T> GetAsync<T>(int id) where T : class;
    Task<IEnumerable<ProcessName>> GetBlacklistedProcessesAsync();
    Task<IEnumerable<ProductType>> GetProductTypesAsync();
    Task<Languages> GetLanguagesAsync();
    string GetText();
    Task<IEnumerable<Folder>> GetFoldersAsync();
    Task<IEnumerable<LibraryItem>> GetProductsAsync(bool includeCoverImages);
    Task<IEnumerable<LibraryItem>> GetProductsAsync(string searchText, bool includeCoverImages);
    Task<IEnumerable<LibraryItem>> GetLastReadProductsAsync();
    Task<IEnumerable<Chapter>> GetChaptersAsync(LibraryItem item);
    Task LoadCoverImageAsync(LibraryItem item);
    Task<byte[]> GetEpubFileAsync(int libraryItemId);
    Task<byte[]> GetPrivateKeyAsync();
    Task WriteEpubAsync(byte[] buff, int libraryItemId);
    Task WritePrivateKeyAsync(byte[] buff);
    Task DeleteEpubFileAsync(int libraryItemId);
    Task DeletePrivateKeyAsync();
    Task DeleteAllBlobsAsync();
    Task DeleteChaptersAsync(LibraryItem item);
    Task DeleteAllBookmarksAsync();
    Task DeleteAllChaptersAsync();
    Task DeleteAllFoldersAsync();
    void BeginTransaction();
    void Commit();
    void Rollback();
  }

  /// <summary>
  /// In BackendProxy the session argument only fills the token field of the posted JSON; a null
  /// session sends a null token.
  /// </summary>
  public interface IBackendProxy
  {
    Task<SessionToken> LoginAsync(string username, string password);
    Task<IEnumerable<ProductType>> GetProductTypesAsync(SessionToken session);
    Task<IEnumerable<Folder>> GetFoldersAsync(SessionToken session);
    Task<IEnumerable<LibraryItem>> GetLibrariesAsync(SessionToken session);
    /// <summary>
    /// Fills item.CoverImage instead of returning the bytes, and BackendProxy sends no session with
    /// it.
    /// </summary>
    Task GetCoverImageAsync(LibraryItem item, string publisher = null);
    Task<byte[]> DownloadProductAsync(LibraryItem item, SessionToken session);
    Task<byte[]> GetPrivateKeyAsync(SessionToken session);
    Task<bool> LogoutAsync(SessionToken session);
    Task<string> GetLatestVersionNumber(SessionToken session);
    /// <summary>
    /// Needs no session, so it can be called before login.
    /// </summary>
    Task<IEnumerable<ProcessName>> GetBlacklistedProcessesAsync();
  }

  /// <summary>
  /// After Start, BackendSessionManager calls RefreshSession on a timer to keep Session current.
  /// CryptoProvider uses Password as the key of the private key.
  /// </summary>
  public interface IBackendSessionManager
  {
    string Username { get; set; }
    string Password { get; set; }
    Languages SelectedLanguage { get; set; }
    SessionToken Session { get; set; }
    /// <summary>
    /// Replaces Session with whatever LoginAsync returns, including the token-less or empty
    /// sessions it gives on failure.
    /// </summary>
    Task RefreshSession();
    void Start();
  }

  public interface IConfigProvider
  {
    string Username { get; set; }
    string UserId { get; set; }
    /// <summary>
    /// Held here as bytes, while IBackendSessionManager.Password is a string.
    /// </summary>
    byte[] Password { get; set; }
    Languages SelectedLanguage { get; set; }
    BodyClass BodyClass { get; set; }
    decimal Zoom { get; set; }
    string Font { get; set; }
    TextAlign TextAlign { get; set; }
    void Save();
  }

  /// <summary>
  /// Decrypt expects the 16-byte IV in front of the ciphertext, as Encrypt writes it. A chapter
  /// takes three steps: DecryptPrivateKey, then DecryptEpubKey with that result, then
  /// DecryptChapter with the book key.
  /// </summary>
  public interface ICryptoProvider
  {
    byte[] Encrypt(byte[] data, byte[] key);
    byte[] Decrypt(byte[] data, byte[] key);
    byte[] DecryptPrivateKey(byte[] data);
    byte[] DecryptEpubKey(byte[] data, byte[] privateKey);
    byte[] DecryptChapter(byte[] data, byte[] epubKey);
  }

  public interface IDeviceInfoProvider
  {
    string DeviceId();
    string DeviceModel();
  }

  public interface IThreadDispatcher
  {
    /// <summary>
    /// ThreadDispatcher runs the action synchronously, on the thread captured when it was made.
    /// </summary>
    void Invoke(Action action);
  }

  public interface ITableOfContentReader
  {
    /// <summary>
    /// TableOfContentReader returns the top-level chapters, with children nested in Chapters and
    /// Parent set.
    /// </summary>
    IEnumerable<Chapter> Parse(Stream stream);
  }

  public interface IWebRequest
  {
    /// <summary>
    /// The WebClient implementation throws WebException on failure; BackendProxy catches it for
    /// login, logout and the version call.
    /// </summary>
    Task<byte[]> PostAsync(string url, string body);
  }

  public interface IChecksumProvider
  {
    /// <summary>
    /// MD5ChecksumProvider returns lower-case hex, and BackendProxy passes it the body followed by
    /// the salt.
    /// </summary>
    string Compute(string text);
  }
}
