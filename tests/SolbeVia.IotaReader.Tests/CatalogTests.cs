/*
 * Runs CatalogViewModel end to end over a fresh SQLite file for each test, a local book server
 * reached through BackendProxy, and a session logged in once in the constructor. Each test makes
 * catalogues through CreateCatalog, which hands every one of them the test's own Messenger. That
 * shared Messenger is how Sync sends SyncProducts and hears the ConnectionProblem reply. View
 * model work finishes in the background, so the helpers poll state through Fixtures.Until rather
 * than awaiting commands. Tests that model the window run the view model on a UiThread, where a
 * blocked thread shows up as a timeout and a thrown exception surfaces through the Run task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using SolbeVia.IotaReader.Common;
using SolbeVia.IotaReader.Desktop;
using Xunit;

namespace SolbeVia.IotaReader.Tests
{
    /// <summary>
    /// The catalogue as BaseContractModule joins it: CatalogViewModel over the user's SQLite file,
    /// BackendProxy and the book server stand-in, logged in as ann.
    /// </summary>
    public class CatalogTests : IClassFixture<BookServerFixture>
    {
        /// <summary>
        /// Shared by every test in the class; xUnit builds a new CatalogTests for each test, so the
        /// fields below start fresh each time.
        /// </summary>
        private readonly BookServerFixture _server;
        /// <summary>
        /// A private Messenger rather than the default one, so one test's registrations and
        /// messages never reach another test's catalogue.
        /// </summary>
        private readonly Messenger _messenger = new Messenger();
        /// <summary>
        /// Each instance writes a new temporary database from the embedded empty one.
        /// </summary>
        private readonly SQLiteRepository _repository = Fixtures.CreateRepository();
        private readonly BackendSessionManager _session;

        // Items stored by the tests carry a cover, as synced items do.
        private static readonly byte[] Cover = { 1 };
        /// <summary>
        /// Saved in the constructor so items stored with Type = Book point at a stored type; after
        /// a sync the store holds this one plus one type from the server.
        /// </summary>
        private static readonly ProductType Book = new ProductType { Id = 1, Name = "Book" };

        public CatalogTests(BookServerFixture server)
        {
            _server = server;
            // The session gets its own proxy, separate from the ones CreateCatalog makes.
            _session = new BackendSessionManager(server.CreateProxy(), "ann", "secret", TimeSpan.FromMinutes(15));
            // Blocks until logged in, so every test starts with a valid token; tests that need a
            // failing server overwrite _session.Session afterwards.
            _session.RefreshSession().Wait();
            // Items kept from an earlier sync come with their product type.
            _repository.SaveAsync(Book).Wait();
        }

        /// <summary>
        /// The optional repository lets a test put the catalogue over a locked-out copy of the same
        /// file; each call builds a new proxy and crypto provider.
        /// </summary>
        private CatalogViewModel CreateCatalog(IRepository repository = null)
        {
            return new CatalogViewModel(repository ?? _repository, _server.CreateProxy(), _session, new TableOfContentReader(),
                new CryptoProvider(_session), new ThreadDispatcher(), _messenger);
        }

        /// <summary>
        /// Returns the Success flag of the first ConnectionProblem reply to one SyncProducts
        /// message.
        /// </summary>
        private async Task<bool> Sync(CatalogViewModel catalog)
        {
            var done = new TaskCompletionSource<bool>();
            // Registered before the send so a reply sent during Send is not missed; TrySetResult
            // keeps only the first reply if more arrive.
            _messenger.Register<GenericMessage<ConnectionProblem>>(this, m => done.TrySetResult(m.Content.Success));
            _messenger.Send(new GenericMessage<SyncProducts>(new SyncProducts()));
            // Waits for both the reply and the end of the refilter the sync starts; Until polls
            // every 50 ms up to 200 times, about ten seconds, then fails with "timed out".
            await Fixtures.Until(() => done.Task.IsCompleted && !catalog.IsBusy);
            // Unregisters every ConnectionProblem handler of this test object, so a later Sync
            // starts with a fresh TaskCompletionSource.
            _messenger.Unregister<GenericMessage<ConnectionProblem>>(this);
            // The task has completed by this point, so Result returns at once.
            return done.Task.Result;
        }

        /// <summary>
        /// A new catalogue once its constructor's filter and folder list are done.
        /// </summary>
        private static async Task<CatalogViewModel> Settled(CatalogViewModel catalog)
        {
            // IsBusy covers the constructor's filter but not its folder load, hence the fixed
            // pause after it.
            await Fixtures.Until(() => !catalog.IsBusy);
            await Task.Delay(300); // the folder list the constructor starts
            return catalog;
        }

        /// <summary>
        /// A synced catalogue once the sync's own refilter has shown the four books.
        /// </summary>
        private async Task<CatalogViewModel> SyncedCatalog()
        {
            // Saved before the catalogue exists and not on the server's list; if the sync kept it,
            // the books view would show five and the wait below would time out.
            await _repository.SaveAsync(new LibraryItem { Id = 99, Title = "Withdrawn", Type = Book, CoverImage = Cover });
            var catalog = await Settled(CreateCatalog());
            Assert.True(await Sync(catalog));
            // The count of four doubles as the check that item 99 was dropped.
            await Fixtures.Until(() => !catalog.IsBusy && catalog.LibraryItems.Count == 4);
            return catalog;
        }

        /// <summary>
        /// Waits for idle first so the command is not issued while another filter is still running;
        /// the expected count is the test's real assertion, since Until fails if it never appears.
        /// </summary>
        private static async Task Filter(CatalogViewModel catalog, SortType type, int count)
        {
            await Fixtures.Until(() => !catalog.IsBusy);
            catalog.FilterCommand.Execute(type);
            await Fixtures.Until(() => !catalog.IsBusy && catalog.LibraryItems.Count == count);
        }

        /// <summary>
        /// Only meaningful while the view lists LibraryItem objects; under the Authors filter the
        /// entries are AuthorProducts and the cast would throw.
        /// </summary>
        private static string[] Titles(CatalogViewModel catalog)
        {
            return catalog.LibraryItems.Cast<LibraryItem>().Select(i => i.Title).ToArray();
        }

        private static async Task<LibraryItem> Download(CatalogViewModel catalog, string title)
        {
            // Single throws if the title is missing from the current view or shown twice.
            var item = catalog.LibraryItems.Cast<LibraryItem>().Single(i => i.Title == title);
            catalog.DownloadCommand.Execute(item);
            // The download counts as finished only when the item is downloaded and no longer
            // downloading.
            await Fixtures.Until(() => item.IsDownloaded && !item.IsDownloading);
            return item;
        }

        [Fact]
        public async Task AnEmptyLibraryShowsTheServersFoldersThenSyncsByItselfAndShowsTheBooksNewestFirst()
        {
            // As the window opens it: the view model made and its folders read on the window's thread.
            var window = new UiThread();
            // Created on the window's thread as the window would create it.
            var catalog = await window.Run(() => CreateCatalog());
            // GetFolders is read on the window's thread too, so if it waited on work queued to
            // that same thread it would never finish.
            var folders = window.Run(() => catalog.GetFolders.Select(f => f.Name).ToList());

            // The ten second race turns such a hang into a failed assertion instead of a stuck
            // test run.
            Assert.Same(folders, await Task.WhenAny(folders, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal(new[] { "Novels", "Essays and Letters", "Magazines" }, await folders);
            // No Sync is sent here; the four books appear only because the catalogue syncs an
            // empty library by itself.
            await Fixtures.Until(() => catalog.LibraryItems.Count == 4);
            Assert.Equal(new[] { "A Field Guide to Small Rivers", "The Salt Road Home", "Letters from the Quiet Coast", "The Clockmaker of Ostend" },
                Titles(catalog));
            // Two types: Book from the constructor plus the one the server's items bring.
            Assert.Equal(2, (await _repository.GetProductTypesAsync()).Count());
        }

        [Fact]
        public async Task SyncStoresTheServersLibraryKeepsReadingStateAndDropsWhatTheServerNoLongerLists()
        {
            var opened = new DateTime(2026, 12, 1, 20, 15, 0);
            // Item 1 is stored with an outdated title and local reading state, plus a folder the
            // server does not list.
            await _repository.SaveAsync(new LibraryItem { Id = 1, Title = "Old title", ReadProgress = 40, LastChapterId = 9, LastPageNumber = 5, OpenDate = opened, Type = Book, CoverImage = Cover });
            await _repository.SaveAsync(new Folder { Id = 9, Name = "Withdrawn shelf", Type = Book });

            var catalog = await SyncedCatalog();

            var stored = (await _repository.GetProductsAsync(true)).ToList();
            // Exactly the server's six items; the Withdrawn item 99 saved by SyncedCatalog is
            // gone.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, stored.Select(i => i.Id).OrderBy(i => i));
            var first = stored.Single(i => i.Id == 1);
            // The title comes from the server, while the reading fields below keep their local
            // values.
            Assert.Equal("The Salt Road Home", first.Title);
            Assert.Equal(40, first.ReadProgress);
            Assert.Equal(9, first.LastChapterId);
            Assert.Equal(5, first.LastPageNumber);
            Assert.Equal(opened, first.OpenDate);
            Assert.All(stored, i => Assert.NotNull(i.CoverImage));
            // Three stored folders, the number the server lists in the first test, so folder 9 was
            // not kept.
            Assert.Equal(3, (await _repository.GetFoldersAsync()).Count());
            // Folders is static and shared by every catalogue; it shows a leading entry ahead of
            // server folders, and Magazines is not among them.
            Assert.Equal(new[] { "ყველა", "Novels", "Essays and Letters" }, CatalogViewModel.Folders.Select(f => f.Name));
        }

        [Fact]
        public async Task AFailedSyncRollsBackAndReportsTheConnectionProblem()
        {
            var catalog = await SyncedCatalog();
            // A token the server does not accept, so the next sync fails.
            _session.Session = new SessionToken { Token = "expired", Username = "ann" };
            // Saved after the good sync and not on the server; a completed sync would delete it as
            // it deletes item 99.
            await _repository.SaveAsync(new LibraryItem { Id = 98, Title = "Kept", Type = Book, CoverImage = Cover });

            Assert.False(await Sync(catalog));

            // The item survives, so the failed sync's deletions were rolled back.
            Assert.Contains(98, (await _repository.GetProductsAsync(false)).Select(i => i.Id));
        }

        [Fact]
        public async Task AfterAFailedFirstSyncTheBooksCanBeShownAgain()
        {
            // Expired before the catalogue exists, so its automatic first sync is the one that
            // fails.
            _session.Session = new SessionToken { Token = "expired", Username = "ann" };
            var done = new TaskCompletionSource<bool>();
            // Registered before the catalogue is created, since that sync starts from the
            // constructor.
            _messenger.Register<GenericMessage<ConnectionProblem>>(this, m => done.TrySetResult(m.Content.Success));

            // On the window's thread, where an exception of the filter would end the program.
            var window = new UiThread();
            var catalog = await window.Run(() => CreateCatalog());
            await Fixtures.Until(() => done.Task.IsCompleted && !catalog.IsBusy);
            Assert.False(done.Task.Result);

            // Run needs a Func, hence the dummy true result.
            await window.Run(() => { catalog.FilterCommand.Execute(SortType.Books); return true; });
            await Fixtures.Until(() => !catalog.IsBusy);
            // No books and no crash: the filter copes with a store the sync never filled.
            Assert.Equal(0, await window.Run(() => catalog.LibraryItems.Count));
        }

        [Fact]
        public async Task BrowsingShowsPeriodicalsAuthorsGroupedAndTheLastRead()
        {
            var catalog = await SyncedCatalog();
            // The third book in the books view; its fresh OpenDate is saved so the Last filter has
            // exactly one item to show.
            var opened = (LibraryItem)catalog.LibraryItems[2];
            opened.OpenDate = DateTime.Now;
            await _repository.SaveAsync(opened);

            await Filter(catalog, SortType.Periodics, 2);
            Assert.All(catalog.LibraryItems.Cast<LibraryItem>(), i => Assert.Equal("Periodic", i.Type.Name));

            await Filter(catalog, SortType.Authors, 3);
            var authors = catalog.LibraryItems.Cast<AuthorProducts>().ToList();
            Assert.Equal(new[] { "Ann Kenton", "Helena Maria Voss", "Marcus Wells Fairley" }, authors.Select(a => a.Author));
            // The first author group holds two books, the same two the "ken" search finds.
            Assert.Equal(2, authors[0].Products.Count);

            await Filter(catalog, SortType.Last, 1);
            Assert.Equal(new[] { opened.Title }, Titles(catalog));
        }

        [Fact]
        public async Task AFolderShowsOnlyItsItemsAndTheAllFolderEverything()
        {
            var catalog = await SyncedCatalog();

            // Setting SelectedFolder is enough to start a refilter.
            catalog.SelectedFolder = CatalogViewModel.Folders.Single(f => f.Name == "Novels");
            await Fixtures.Until(() => !catalog.IsBusy && catalog.LibraryItems.Count == 2);
            Assert.Equal(new[] { "The Salt Road Home", "The Clockmaker of Ostend" }, Titles(catalog));

            // Switching back to the catalogue's own all-folder restores all four books.
            catalog.SelectedFolder = catalog._folderAll;
            await Fixtures.Until(() => !catalog.IsBusy && catalog.LibraryItems.Count == 4);
        }

        [Fact]
        public async Task SearchFindsWordsThatStartWithTheTextInTitleAuthorOrPublisher()
        {
            var catalog = await SyncedCatalog();

            // Matches the start of an author's surname, so only that author's two books remain.
            catalog.SearchText = "ken";
            catalog.SearchCommand.Execute(null);
            await Fixtures.Until(() => !catalog.IsBusy && catalog.LibraryItems.Count == 2);
            Assert.All(catalog.LibraryItems.Cast<LibraryItem>(), i => Assert.Equal("Ann Kenton", i.Author));

            // Expected to match nothing in any of the three fields.
            catalog.SearchText = "arbour";
            catalog.SearchCommand.Execute(null);
            await Fixtures.Until(() => !catalog.IsBusy && catalog.LibraryItems.Count == 0);

            // No listed title contains this word, so the single match comes from the author or
            // publisher field.
            catalog.SearchText = "green";
            catalog.SearchCommand.Execute(null);
            await Fixtures.Until(() => !catalog.IsBusy && catalog.LibraryItems.Count == 1);
            Assert.Equal(new[] { "A Field Guide to Small Rivers" }, Titles(catalog));
        }

        [Fact]
        public async Task ADownloadStoresTheBookAndItsNestedChapters()
        {
            var catalog = await SyncedCatalog();

            var item = await Download(catalog, "The Salt Road Home");

            var chapters = (await _repository.GetChaptersAsync(item)).ToList();
            // Only top-level chapters are listed, in reading order.
            Assert.Equal(new[] { "cover.html", "chapter1.html", "chapter2.html", "notes.html" }, chapters.Select(c => c.Source));
            // The third top-level chapter carries two nested chapters, so the table of contents is
            // stored as a tree.
            Assert.Equal(new[] { "chapter3.html", "chapter4.html" }, chapters[2].Chapters.Select(c => c.Source));
            Assert.NotNull(await _repository.GetEpubFileAsync(item.Id));
            // Read back from the store, so the downloaded flag was saved, not only set in memory.
            Assert.True((await _repository.GetAsync<LibraryItem>(item.Id)).IsDownloaded);
        }

        [Fact]
        public async Task DeletingADownloadedBookRemovesItsFileAndChapters()
        {
            var catalog = await SyncedCatalog();
            var item = await Download(catalog, "The Salt Road Home");

            catalog.DeleteCommand.Execute(item);

            // Waits on the in-memory item first; the checks below confirm the store was cleared as
            // well.
            await Fixtures.Until(() => !item.IsDownloaded && item.Chapters.Count == 0);
            Assert.Null(await _repository.GetEpubFileAsync(item.Id));
            Assert.Empty(await _repository.GetChaptersAsync(item));
            Assert.False((await _repository.GetAsync<LibraryItem>(item.Id)).IsDownloaded);
        }

        [Fact]
        public async Task ADeleteThatCannotWriteLeavesTheBookAndALaterDeleteRemovesIt()
        {
            // Downloaded through a normal catalogue before any lock is taken.
            var item = await Download(await SyncedCatalog(), "The Salt Road Home");
            // On the window's thread, where an exception of the delete would end the program.
            var window = new UiThread();
            SQLiteRepository lockedOut;
            CatalogViewModel catalog;
            // Lock holds BEGIN IMMEDIATE on the same file, and lockedOut's writes give up after
            // one second; disposing the connection at the end of the using releases the file.
            using (Fixtures.Lock(_repository, out lockedOut))
            {
                // The second catalogue writes only through lockedOut.
                catalog = await Settled(await window.Run(() => CreateCatalog(lockedOut)));

                await window.Run(() => { catalog.DeleteCommand.Execute(item); return true; });

                await Fixtures.Until(() => !catalog.IsBusy);
                // Read through the unlocked repository: the file is still stored after the failed
                // delete.
                Assert.NotNull(await _repository.GetEpubFileAsync(item.Id));
            }

            // The same catalogue after the lock is released; its second delete must succeed.
            await window.Run(() => { catalog.DeleteCommand.Execute(item); return true; });
            // Result blocks inside the polled condition; the loop ends once the file is gone.
            await Fixtures.Until(() => _repository.GetEpubFileAsync(item.Id).Result == null);
        }

        [Fact]
        public async Task OpeningABookLoadsItsChaptersAndAnnouncesIt()
        {
            var catalog = await SyncedCatalog();
            var item = await Download(catalog, "The Salt Road Home");
            LibraryItem announced = null;
            // Registered before the choose, because the announcement is checked right after
            // Execute with no wait.
            _messenger.Register<GenericMessage<LibraryItemChanged>>(this, m => announced = m.Content.Item);

            catalog.ChooseItemCommand.Execute(item);

            // The message is sent within Execute itself, and it carries the very item instance
            // chosen.
            Assert.Same(item, announced);
            // Four top-level chapters, as stored by the download.
            Assert.Equal(4, item.Chapters.Count);
        }

        [Fact]
        public async Task TheReadThroughRepositoryGivesTheServersItemsWithTheirCoversWhileTheStoreHasNone()
        {
            // The store has no items yet; only the Book type from the constructor is saved.
            var repository = new HybridRepository(_repository, _server.CreateProxy(), _session, false);

            var items = (await repository.GetProductsAsync(true)).ToList();

            // All six items come from the server, each with a cover, though the store has none.
            Assert.Equal(6, items.Count);
            Assert.All(items, i => Assert.NotNull(i.CoverImage));
        }

        [Fact]
        public void AFolderOrAChaptersPageCountIsFoundOnlyByItsOwnId()
        {
            // Both lists are static and keep entries between tests, so they are cleared before
            // recording.
            FolderList.ClearList();
            FolderList.Record(new Folder { Id = 1, Name = "Novels" });
            PagesList.ClearList();
            PagesList.Record(new Pages { Id = 10, Count = 4 });

            Assert.Equal("Novels", FolderList.GetFolder(1).Name);
            // An unknown id returns null rather than throwing; the same holds for PagesList.
            Assert.Null(FolderList.GetFolder(2));
            Assert.Equal(4, PagesList.GetPage(10).Count);
            Assert.Null(PagesList.GetPage(11));
        }

        [Fact]
        public async Task ARolledBackTransactionLeavesNothingBehind()
        {
            // No product type is set; the item is written only inside the transaction.
            var item = new LibraryItem { Id = 7, Title = "Draft", CoverImage = Cover };
            _repository.BeginTransaction();
            await _repository.SaveAsync(item);
            await _repository.SaveAsync(new Chapter { Title = "One", Source = "one.html", LibraryItem = item });
            await _repository.WriteEpubAsync(new byte[] { 1, 2, 3 }, item.Id);
            // Rollback undoes the item, its chapter and the epub written since BeginTransaction.
            _repository.Rollback();

            Assert.Null(await _repository.GetAsync<LibraryItem>(7));
            Assert.Empty(await _repository.GetChaptersAsync(item));
            Assert.Null(await _repository.GetEpubFileAsync(7));
        }
    }
}
