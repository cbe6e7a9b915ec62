/*
 * Backs a library screen that lists a user's items from a local repository, filtered by kind
 * (books, periodicals, last read, grouped by author) and by folder, and keeps that store in step
 * with the backend. Sync messages and a one-shot background task run SyncProducts, which replaces
 * types, folders and products inside one repository transaction and then refills the list through
 * DoFilterImpl. DownloadEpub fetches a zipped book on a worker thread, stores its chapters and
 * bytes, and tracks it in a shared, locked set of active downloads. Removing a finished download
 * from that set copies its state onto the matching visible entry. IsBusy is the shared guard:
 * sync, filtering, search and delete set it while they work.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;


namespace SolbeVia.IotaReader.Common
{
  public class CatalogViewModel : MVVMObject
  {
    private const string CATALOG_FILE_NAME = "toc.ncx";
    private const string EPUB_KEY_FILE = "key";
    private const string TYPE_BOOK = "Book";
    private const string TYPE_PERIODIC = "Periodic";
    private readonly IBackendProxy _backendProxy;
    private readonly IBackendSessionManager _sessionManager;
    private readonly ITableOfContentReader _contentReader;
    private readonly ICryptoProvider _cryptoProvider;
    private readonly IThreadDispatcher _dispatcher;
    private readonly IMessenger _messenger;
    private readonly IConfigProvider _config;
    /// <summary>
    /// Static, so each new instance replaces the repository seen by all instances and by the static
    /// Folders list.
    /// </summary>
    public static IRepository _repository;
    /// <summary>
    /// The "all items" entry placed first in Folders; it has no Id set, and FillCollection skips
    /// folder filtering when it is selected.
    /// </summary>
    public Folder _folderAll;
    private Folder _selectedFolder;
    private string _searchText;
    /// <summary>
    /// Created but not started; DoFilterImpl starts it at most once, because a Task can be started
    /// only from the Created state.
    /// </summary>
    private Task _syncTask;
    /// <summary>
    /// Items being downloaded, shared between worker threads and the UI thread and guarded by
    /// locking this collection itself.
    /// </summary>
    private ObservableCollection<LibraryItem> _downloadingEpubs;
    /// <summary>
    /// Starts at Last, so the constructor's switch to Books does not count as a move to or from
    /// periodicals and skips the folder refill there.
    /// </summary>
    private SortType _sort = SortType.Last;

    public string SearchText
    {
      get
      {
        return _searchText;
      }
      set
      {
        _searchText = value;
        RaisePropertyChanged(() => SearchText);
      }
    }

    public AsyncDelegateCommand<LibraryItem> DownloadCommand { get; private set; }

    public RelayCommand<SortType> FilterCommand { get; private set; }

    public RelayCommand<LibraryItem> ChooseItemCommand { get; private set; }

    public RelayCommand SearchCommand { get; private set; }

    public RelayCommand<LibraryItem> DeleteCommand { get; private set; }

    public ObservableCollection<object> LibraryItems { get; private set; }

    public static ObservableCollection<Folder> Folders { get; private set; }

    public RelayCommand LoadWindowCommand { get; private set; }

    public RelayCommand SignOutCommand { get; private set; }

    public RelayCommand DeleteAllFolders { get; private set; }

    public FolderEventAction FolderEvent { get; set; }

    public LoadEventAction LoadEvent { get; set; }

    public SortType SortType
    {
      get
      {
        return _sort;
      }
      set
      {
        _sort = value;
        RaisePropertyChanged(() => SortType);
      }
    }

    public Folder SelectedFolder
    {
      get
      {
        return _selectedFolder;
      }
      set
      {
        // Only a non-null folder refilters, using the current sort; DoFilter ignores the request
        // while IsBusy is set.
        _selectedFolder = value;
        if (value != null)
        {
          DoFilter(SortType);
        }
        RaisePropertyChanged(() => SelectedFolder);
      }
    }

    public delegate void FolderEventAction(Folder folder);

    public delegate void LoadEventAction();




    public IEnumerable<Folder> GetFolders
    {
      get
      {
        // Blocks on the repository call; falls back to the backend only when nothing is stored
        // locally and the session has a non-blank token.
        var folders = _repository.GetFoldersAsync().Result;
        if (!folders.Any() && !string.IsNullOrWhiteSpace(_sessionManager.Session.Token))
          folders = _backendProxy.GetFoldersAsync(_sessionManager.Session).Result;

        return folders;
      }
    }
    public Languages SelectedLanguage { get { return _selectedLanguage; } set { _selectedLanguage = value; this.RaisePropertyChanged("SelectedLanguage"); } }
    public Languages PreviousLanguage { get { return _previousLanguage; } set { _previousLanguage = value; this.RaisePropertyChanged("PreviousLanguage"); } }
    private List<Languages> _languageList;
    public List<Languages> LanguageList { get { return _languageList; } set { _languageList = value; this.RaisePropertyChanged("LanguageList"); } }
    private Languages _selectedLanguage;
    private Languages _previousLanguage;

    public CatalogViewModel(
        IRepository repository,
        IBackendProxy backendProxy,
        IBackendSessionManager sessionManager,
        ITableOfContentReader contentReader,
        ICryptoProvider cryptoProvider,
        IThreadDispatcher dispatcher,
        IMessenger messenger)
    {
      _repository = repository;
      _backendProxy = backendProxy;
      _sessionManager = sessionManager;
      _contentReader = contentReader;
      _cryptoProvider = cryptoProvider;
      _dispatcher = dispatcher;
      _messenger = messenger;

      _downloadingEpubs = new ObservableCollection<LibraryItem>();
      _downloadingEpubs.CollectionChanged += DownloadingEpubsOnCollectionChanged;

      LibraryItems = new ObservableCollection<object>();

      Folders = new ObservableCollection<Folder>();

      DownloadCommand = new AsyncDelegateCommand<LibraryItem>(DownloadEpub);
      FilterCommand = new RelayCommand<SortType>(DoFilter);
      ChooseItemCommand = new RelayCommand<LibraryItem>(ChooseItem);
      SearchCommand = new RelayCommand(Search);
      DeleteCommand = new RelayCommand<LibraryItem>(Delete);
      LoadWindowCommand = new RelayCommand(OnLoadWindowCommand);
      SignOutCommand = new RelayCommand(SignOut);

      // Both handlers stay registered until a Signout message unregisters this instance.
      messenger.Register<GenericMessage<SyncProducts>>(this, SyncProducts);
      messenger.Register<GenericMessage<Signout>>(this, Signout);
      this._syncTask = new Task(TrySync);
      this._folderAll = new Folder()
      {
        Name = "ყველა"
      };
      // Fills the list with books before the folder list is built; because SortType is Last here,
      // FillFolders is called explicitly on the next line.
      DoFilter(SortType.Books);
      FillFolders(SortType.Books);

      // Assigned to the field rather than the property so that it does not trigger another filter
      // pass.
      _selectedFolder = _folderAll;
      RaisePropertyChanged(() => SelectedFolder);

      this.SelectedLanguage = _sessionManager.SelectedLanguage;
      // PreviousLanguage starts equal to the session's language.
      this.PreviousLanguage = SelectedLanguage;
    }
    /// <summary>
    /// Rebuilds a fixed list of three languages, whose Number matches their position in the list,
    /// and also assigns it to LanguageList.
    /// </summary>
    public List<Languages> LoadResources()
    {
      LanguageList = new List<Languages>();
      
      LanguageList.Add(new Languages { Code = "en-US", Name = "English", Number = 0 });
      LanguageList.Add(new Languages { Code = "ka-GE", Name = "ქართული", Number = 1 });
      LanguageList.Add(new Languages { Code = "ru-RU", Name = "Русский", Number = 2 });

      return LanguageList;
    }


    private void OnLoadWindowCommand()
    {
      // Only forwards to LoadEvent, which must be assigned before the command runs.
      LoadEvent();
    }

    /// <summary>
    /// Reacts only to removals, which DownloadEpub makes when a download ends. It copies a
    /// successful result onto the entry with the same Id in LibraryItems, since the list may hold
    /// other instances than the downloaded one. The first element decides the list shape: in the
    /// Authors view the list holds AuthorProducts, so the item is looked up inside each group's
    /// Products.
    /// </summary>
    private void DownloadingEpubsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.Action != NotifyCollectionChangedAction.Remove || !LibraryItems.Any())
        return;



      foreach (LibraryItem li in e.OldItems.Cast<LibraryItem>())
      {
        // A failed download leaves IsDownloaded false, so the visible entry is left as it is.
        if (!li.IsDownloaded)
          continue;
        if (LibraryItems[0] is LibraryItem)
        {
          LibraryItem item = LibraryItems.Cast<LibraryItem>().FirstOrDefault(l => l.Id == li.Id);
          if (item == null)
            continue;

          _dispatcher.Invoke(() =>
                  {
                    item.IsDownloading = false;
                    item.IsDownloaded = true;
                  });
        }
        else if (LibraryItems[0] is AuthorProducts)
        {
          AuthorProducts auth = LibraryItems.Cast<AuthorProducts>().FirstOrDefault(a => a.Products.Any(p => p.Id == li.Id));
          if (auth == null)
            continue;

          _dispatcher.Invoke(() =>
                  {
                    LibraryItem single = auth.Products.Single(p => p.Id == li.Id);
                    single.IsDownloading = false;
                    single.IsDownloaded = true;
                  });
        }
      }
    }

    private void Signout(GenericMessage<Signout> message)
    {
      // Removes every messenger registration of this instance, so later sync and signout messages
      // are no longer received.
      _messenger.Unregister(this);
    }

    private async void SignOut()
    {
      // Shows a message only when the backend reports that logout failed.
      if (!await _backendProxy.LogoutAsync(_sessionManager.Session))
        MessageBox.Show("logout problem");

    }


    /// <summary>
    /// Clears the folder list down to the "all" entry, then adds stored folders whose type name
    /// matches: Periodic for periodicals, Book for every other sort.
    /// </summary>
    private async void FillFolders(SortType type)
    {
      this._dispatcher.Invoke(() =>
      {
        Folders.Clear();
        Folders.Add(_folderAll);
      });
      var folders = await _repository.GetFoldersAsync();
      string typeName = type == SortType.Periodics ? TYPE_PERIODIC : TYPE_BOOK;
      foreach (Folder folder in folders.Where(f => f.Type.Name == typeName))
      {
        this._dispatcher.Invoke(() => CatalogViewModel.Folders.Add(folder));
      }
    }

    private async void SyncProducts(GenericMessage<SyncProducts> message)
    {
      // Skips the sync when there is no session, when other work holds IsBusy, or while any
      // download is active, so downloaded chapters are not mixed into the sync transaction.
      if (_sessionManager.Session == null || IsBusy || _downloadingEpubs.Any())
        return;

      // Starts out reporting success; the catch block flips it to false before sending.
      var msg = new GenericMessage<ConnectionProblem>(new ConnectionProblem(true));
      try
      {
        this._dispatcher.Invoke(() => IsBusy = true);
        // Types, folders and products are all written in one transaction, so a failure at any step
        // rolls all of them back.
        _repository.BeginTransaction();

        var existingTypes = await _repository.GetProductTypesAsync();
        var types = await _backendProxy.GetProductTypesAsync(_sessionManager.Session);
        foreach (ProductType t in types)
          await _repository.SaveAsync(t);
        foreach (ProductType t in existingTypes)
        {
          // Stored types that are missing from the server reply are deleted.
          if (!types.Any(i => i.Id == t.Id))
            await _repository.DeleteAsync(t);
        }

        var existingFolders = await _repository.GetFoldersAsync();
        var folders = await _backendProxy.GetFoldersAsync(_sessionManager.Session);

        // The selected folder's Id is captured before the list is rebuilt, so the selection can be
        // moved to the new instance with the same Id afterwards.
        var folderId = SelectedFolder == null ? 0 : SelectedFolder.Id;
        this._dispatcher.Invoke(() => CatalogViewModel.Folders.Clear());
        this._dispatcher.Invoke(() => CatalogViewModel.Folders.Add(_folderAll));
        foreach (Folder t in folders)
          await _repository.SaveAsync(t);

        // The list shows the stored copies of the folders in the server reply, so it shows what
        // was actually stored.
        var storedFolders = await _repository.GetFoldersAsync();
        string typeName = this.SortType == SortType.Periodics ? TYPE_PERIODIC : TYPE_BOOK;
        foreach (Folder t in storedFolders.Where(f => f.Type.Name == typeName && folders.Any(s => s.Id == f.Id)))
        {
          this._dispatcher.Invoke(() => CatalogViewModel.Folders.Add(t));
        }
        foreach (Folder t in existingFolders)
        {
          // Stored folders that are missing from the server reply are deleted.
          if (!folders.Any(f => f.Id == t.Id))
            await _repository.DeleteAsync(t);
        }

        if (folderId != 0)
        {
          Folder folder = Folders.FirstOrDefault(f => f.Id == folderId);
          if (folder != null)
            _selectedFolder = folder;
        }


        var existingProducts = await _repository.GetProductsAsync(false);
        var products = await _backendProxy.GetLibrariesAsync(_sessionManager.Session);
        foreach (LibraryItem p in products)
        {
          // Local reading state (downloaded flag, progress, last chapter and page, open date)
          // survives the sync; the server copy would otherwise overwrite it.
          LibraryItem stored = existingProducts.FirstOrDefault(ep => ep.Id == p.Id);

          if (stored != null)
          {
            p.IsDownloaded = stored.IsDownloaded;
            p.CurrentProgress = stored.CurrentProgress;
            p.LastChapterId = stored.LastChapterId;
            p.ReadProgress = stored.ReadProgress;
            p.LastPageNumber = stored.LastPageNumber;
            p.OpenDate = stored.OpenDate;
          }

          // The cover is fetched before each save, so the sync waits on one image request per
          // product.
          await _backendProxy.GetCoverImageAsync(p, p.Publisher);
          await _repository.SaveAsync(p);
        }
        foreach (LibraryItem p in existingProducts)
        {
          // Stored products that are missing from the server reply are deleted, together with
          // their local reading state.
          if (!products.Any(i => i.Id == p.Id))
            await _repository.DeleteAsync(p);
        }

        _repository.Commit();

        // Called directly rather than through DoFilter, which would return at once because IsBusy
        // is already set; its finally clears IsBusy too.
        DoFilterImpl(SortType);


        _messenger.Send(msg);
      }
      catch (Exception)
      {
        _repository.Rollback();
        msg.Content.Success = false;
        _messenger.Send(msg);
      }
      finally
      {
        this._dispatcher.Invoke(() => IsBusy = false);
      }
    }

    /// <summary>
    /// Reverts an item to not downloaded by deleting its stored book file and chapters and
    /// resetting its last page and chapter to 0. Chapters in memory are cleared only after the
    /// commit succeeds.
    /// </summary>
    private async void Delete(LibraryItem item)
    {
      try
      {
        _dispatcher.Invoke(() => IsBusy = true);
        _repository.BeginTransaction();
        await _repository.DeleteEpubFileAsync(item.Id);
        await _repository.DeleteChaptersAsync(item);
        item.IsDownloaded = false;
        item.LastPageNumber = 0;
        item.LastChapterId = 0;
        await _repository.SaveAsync(item);
        _repository.Commit();
        item.Chapters.Clear();
        _dispatcher.Invoke(() => IsBusy = false);
      }
      catch (Exception)
      {
        _repository.Rollback();
      }
      finally
      {
        _dispatcher.Invoke(() => IsBusy = false);
      }
    }

    private async void Search()
    {
      if (string.IsNullOrWhiteSpace(SearchText))
        return;
      try
      {
        _dispatcher.Invoke(() => IsBusy = true);
        // Searches the repository with the current text; the true flag is the same one the filter
        // views pass.
        var data = await _repository.GetProductsAsync(SearchText, true);

        LibraryItems.Clear();

        if (this.SortType == SortType.Authors)
        {
          // In the Authors view results are grouped by author, so the list keeps the shape that
          // DownloadingEpubsOnCollectionChanged expects there.
          foreach (AuthorProducts auth in data.GroupBy(c => c.Author).Select(g => new AuthorProducts(g.Key, g)))
            LibraryItems.Add(auth);
        }
        else
        {
          foreach (LibraryItem li in data)
            LibraryItems.Add(li);
        }
      }
      finally
      {
        _dispatcher.Invoke(() => IsBusy = false);
      }
    }

    private void ChooseItem(LibraryItem item)
    {
      // Chapters are loaded from the repository only on first use, blocking the caller, and are
      // then kept on the item for later choices.
      if (item.Chapters.Count == 0)
      {
        var chapters = _repository.GetChaptersAsync(item).Result;
        foreach (Chapter c in chapters)
          item.Chapters.Add(c);
      }

      var msg = new GenericMessage<LibraryItemChanged>(new LibraryItemChanged(item));
      _messenger.Send(msg);
    }

    private Task DownloadEpub(LibraryItem item)
    {
      return Task.Run(() =>
      {
        // Without a session token, or for the Ids -1 and -2, nothing is downloaded and the item is
        // not added to the active set.
        if (_sessionManager.Session == null || string.IsNullOrWhiteSpace(_sessionManager.Session.Token)
        || item.Id == -1 || item.Id == -2)
          return;

        try
        {
          lock (_downloadingEpubs)
            _downloadingEpubs.Add(item);
          _dispatcher.Invoke(() => item.IsDownloading = true);
          byte[] dataBytes = _backendProxy.DownloadProductAsync(item, _sessionManager.Session).Result;
          using (var archive = new ZipArchive(new MemoryStream(dataBytes)))
          {
            // Single throws when the archive lacks the contents file or holds it twice; the catch
            // block then handles it like any other failure.
            var chaptersItem = archive.Entries.Single(z => z.Name == CATALOG_FILE_NAME);
            IEnumerable<Chapter> chapters;
            using (var tocStream = chaptersItem.Open())
              chapters = this._contentReader.Parse(tocStream);
            // The key entry is read whole.
            var keyItem = archive.Entries.Single(z => z.Name == EPUB_KEY_FILE);
            var keyData = keyItem.ReadAllBytes();



            _repository.BeginTransaction();


            foreach (Chapter chapter in chapters)
            {
              chapter.LibraryItem = item;
              // Every nested chapter gets the item reference as well, not only the top-level ones.
              foreach (
                  Chapter subChapter in chapter.FlattenHierarchy(x => x.Chapters))
                subChapter.LibraryItem = item;

              // Only top-level chapters are passed to SaveAsync.
              _repository.SaveAsync(chapter).Wait();
            }
          }
          // The whole downloaded archive is stored under the item's Id, inside the same
          // transaction as its chapters.
          _repository.WriteEpubAsync(dataBytes, item.Id).Wait();
          _repository.Commit();
          _dispatcher.Invoke(() => item.IsDownloaded = true);
        }
        catch (Exception ex)
        {
          MessageBox.Show(ex.Message);
          _repository.Rollback();
          _dispatcher.Invoke(() => item.IsDownloaded = false);
          // Any failure also replaces the session with a fresh token and asks the session manager
          // to refresh it.
          _sessionManager.Session = new SessionToken();
          _sessionManager.RefreshSession();
        }
        finally
        {
          _dispatcher.Invoke(() => item.IsDownloading = false);
          // Removing the item raises CollectionChanged, which copies the downloaded state onto the
          // matching entry in the visible list; the lock guards against FillCollection reading the
          // set concurrently. The removal runs on the UI thread, so this thread never holds the
          // lock while it waits for that thread, which may be waiting for the lock in FillCollection.
          _dispatcher.Invoke(() =>
          {
            lock (_downloadingEpubs)
              _downloadingEpubs.Remove(item);
          });
        }
      });
    }

    /// <summary>
    /// Adds entries to the visible list, filtered to the selected folder unless "all" is selected.
    /// Each entry takes its downloaded flag, progress and last chapter from the stored copy with
    /// the same Id, so a list built from a different query still shows local reading state.
    /// </summary>
    private void FillCollection(IEnumerable<LibraryItem> query)
    {
      if (SelectedFolder != null && SelectedFolder != _folderAll)
        query = query.Where(q => q.Folder != null && q.Folder.Id == SelectedFolder.Id);

      IEnumerable<LibraryItem> libraryDownloadedProducts = _repository.GetProductsAsync(false).Result;
      foreach (LibraryItem item in query)
      {
        // Locked because DownloadEpub adds and removes entries from other threads.
        lock (_downloadingEpubs)
        {
          if (_downloadingEpubs.Any(d => d.Id == item.Id))
            item.IsDownloading = true;
        }
        LibraryItem libraryItem = libraryDownloadedProducts.FirstOrDefault(p => p.Id == item.Id);
        if (libraryItem != null)
        {
          item.IsDownloaded = libraryItem.IsDownloaded;
          item.CurrentProgress = libraryItem.CurrentProgress;
          item.LastChapterId = libraryItem.LastChapterId;
          item.ReadProgress = libraryItem.ReadProgress;
        }
        _dispatcher.Invoke(() => this.LibraryItems.Add(item));
      }
    }

    /// <summary>
    /// Runs as the one-shot background task: it polls once a second until a session exists, then
    /// syncs. While Session stays null the loop never ends.
    /// </summary>
    private void TrySync()
    {
      do
      {
        Task.Delay(1000).Wait();
      }
      while (_sessionManager.Session == null);
      this.SyncProducts(new GenericMessage<SyncProducts>(this, new SyncProducts()));
    }

    /// <summary>
    /// Clears the list, refills folders when needed, stores the new sort, then loads items of the
    /// matching kind. Its finally clears the IsBusy flag that DoFilter set, after the awaited
    /// queries finish.
    /// </summary>
    private async void DoFilterImpl(SortType type)
    {
      try
      {
        _dispatcher.Invoke(() => LibraryItems.Clear());

        // Folders are typed Book or Periodic, so they are rebuilt only when moving between
        // periodicals and another sort. For example, Last to Periodics rebuilds them, while Books
        // to Authors does not.
        if ((SortType == SortType.Periodics && type != SortType.Periodics) ||
            (type == SortType.Periodics && SortType != SortType.Periodics))
          FillFolders(type);

        SortType = type;

        switch (type)
        {
          case SortType.Books:
            // Newest first by whichever is later, open date or buyout. An item bought on the 1st
            // and opened on the 10th sorts by the 10th.
            var books = (await _repository.GetProductsAsync(true)).Where(q => q.Type.Name == TYPE_BOOK)
                    .OrderByDescending(p => p.OpenDate > p.Buyout ? p.OpenDate : p.Buyout);
            FillCollection(books);
            // An empty book list with the "all" folder selected starts the one-time background
            // sync; a Task can be started only once, so it is started only while still created.
            if (LibraryItems.Any(i => i != null))
              return;
            if (SelectedFolder != null && SelectedFolder.Id != 0 ||
                this._syncTask.Status != TaskStatus.Created)
              break;
            this._syncTask.Start();
            break;
          case SortType.Periodics:
            var periodics = (await _repository.GetProductsAsync(true)).Where(q => q.Type.Name == TYPE_PERIODIC)
                    .OrderByDescending(p => p.OpenDate > p.Buyout ? p.OpenDate : p.Buyout);
            FillCollection(periodics);
            break;
          case SortType.Last:
            // The last-read view orders by open date only.
            var lasts = (await _repository.GetLastReadProductsAsync()).OrderByDescending(q => q.OpenDate);
            FillCollection(lasts);
            break;
          case SortType.Authors:
            // Only book-type products are grouped by author, and the groups are sorted by author.
            var authors = (await _repository.GetProductsAsync(true))
                    .Where(c => c.Type.Name == TYPE_BOOK)
                    .GroupBy(c => c.Author)
                    .Select(g => new AuthorProducts(g.Key, g))
                    .OrderBy(a => a.Author);
            foreach (AuthorProducts auth in authors)
            {
              LibraryItems.Add(auth);
            }
            break;
        }
      }
      finally
      {
        _dispatcher.Invoke(() => IsBusy = false);
      }
    }

    /// <summary>
    /// Requests made while IsBusy is set are dropped, not queued. DoFilterImpl is async void, so
    /// this returns at its first await, and IsBusy is cleared later by DoFilterImpl's finally.
    /// </summary>
    private void DoFilter(SortType type)
    {
      if (IsBusy) return;
      try
      {
        _dispatcher.Invoke(() => IsBusy = true);

        DoFilterImpl(type);

      }
      finally
      {
      }
    }

  }
}
