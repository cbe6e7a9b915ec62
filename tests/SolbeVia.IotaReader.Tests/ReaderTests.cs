/*
 * Follows one book from the catalogue into the reader: the catalogue syncs its empty library by
 * itself, Open downloads and chooses a book, and ReaderViewModel picks it up through the shared
 * Messenger and loads its chapter content. BrowserEvents, on the same Messenger and repository,
 * saves bookmarks and notes for the chapter the reader has moved to. The view models save in the
 * background, so tests poll the store with Stored or pause with Settle before the next step. One
 * test swaps in a second reader to check that a book reopens where reading stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using SolbeVia.IotaReader.Common;
using SolbeVia.IotaReader.Desktop;
using Xunit;

namespace SolbeVia.IotaReader.Tests
{
    /// <summary>
    /// The reader as the program joins it: a book synced, downloaded and chosen in the catalogue
    /// reaches ReaderViewModel and BrowserEvents through the messenger, over one SQLite file.
    /// </summary>
    public class ReaderTests : IClassFixture<BookServerFixture>
    {
        /// <summary>
        /// One Messenger per test instance, shared by the catalogue, the reader and BrowserEvents
        /// so that they hear each other.
        /// </summary>
        private readonly Messenger _messenger = new Messenger();
        /// <summary>
        /// A fresh database file for every test instance.
        /// </summary>
        private readonly SQLiteRepository _repository = Fixtures.CreateRepository();
        private readonly CatalogViewModel _catalog;
        private readonly ReaderViewModel _reader;
        private readonly BrowserEvents _browserEvents;
        private readonly CryptoProvider _crypto;

        public ReaderTests(BookServerFixture server)
        {
            var session = new BackendSessionManager(server.CreateProxy(), "ann", "secret", TimeSpan.FromMinutes(15));
            session.RefreshSession().Wait();
            // Stores the account's private key from the server before any view model is built;
            // Result and Wait block the constructor until both calls end.
            _repository.WritePrivateKeyAsync(server.CreateProxy().GetPrivateKeyAsync(session.Session).Result).Wait();
            var crypto = _crypto = new CryptoProvider(session);
            // No SyncProducts is sent; Open relies on the catalogue's own first sync.
            _catalog = new CatalogViewModel(_repository, server.CreateProxy(), session, new TableOfContentReader(), crypto, new ThreadDispatcher(), _messenger);
            _reader = new ReaderViewModel(_messenger, new ThreadDispatcher(), crypto, _repository, new DesktopConfigProvider());
            // Empty handlers, so nothing reacts when the reader raises these.
            _reader.ItemEvent = () => { };
            _reader.PageEvent = page => { };
            _browserEvents = new BrowserEvents(_messenger, _repository);
        }

        /// <summary>
        /// Returns the downloaded and chosen book once the reader has content for it.
        /// </summary>
        private async Task<LibraryItem> Open(Action<LibraryItem> before = null)
        {
            // Waits for the four books and an idle catalogue before touching them.
            await Fixtures.Until(() => _catalog.LibraryItems.Count == 4 && !_catalog.IsBusy);
            await Settle();
            var item = _catalog.LibraryItems.Cast<LibraryItem>().Single(i => i.Title == "The Salt Road Home");
            _catalog.DownloadCommand.Execute(item);
            await Fixtures.Until(() => item.IsDownloaded && !item.IsDownloading);
            if (before != null)
            {
                item.Chapters.Clear();
                before(item);
            }
            _catalog.ChooseItemCommand.Execute(item);
            // A non-null ChapterContent marks the first chapter as loaded.
            await Fixtures.Until(() => _reader.ChapterContent != null);
            return item;
        }

        /// <summary>
        /// The view models save in the background; the repository's one transaction connection is
        /// shared by every caller, so a reader's pause lets those saves end before the next step.
        /// </summary>
        private static Task Settle()
        {
            // A fixed 300 ms; nothing in the view models reports when their saves end.
            return Task.Delay(300);
        }

        private LibraryItem Stored(LibraryItem item)
        {
            // A fresh copy from the store; Result blocks until it is read.
            return _repository.GetAsync<LibraryItem>(item.Id).Result;
        }

        private Chapter ChapterOf(string source)
        {
            // _chapters includes nested chapters such as chapter3.html; Single throws if the
            // source is missing or repeated.
            return _reader._chapters.Single(c => c.Source == source);
        }

        [Fact]
        public async Task OpeningABookShowsItsFirstPageWithStyleNotesAndImages()
        {
            var item = await Open();

            Assert.Equal("cover.html", _reader.CurrentChapter.Source);
            // The cover page carries its style class, an inline base64 image, the note-link style
            // and text from the book.
            Assert.Contains("class=\"Cover\"", _reader.ChapterContent);
            Assert.Contains("data:image/jpg;base64,", _reader.ChapterContent);
            Assert.Contains("a.noteref", _reader.ChapterContent);
            Assert.Contains("small archipelago north of the harbour", _reader.ChapterContent);
            Assert.DoesNotContain("*****", _reader.ChapterContent);
            var chapter = ChapterOf("chapter1.html");
            // Formatting chapter one directly also leaves no ***** and writes the chapter id into
            // a parseInt call.
            var counted = _reader.FormatChapterContent2(_reader.GetChapterContent(chapter), chapter.Id);
            Assert.DoesNotContain("*****", counted);
            Assert.Contains("parseInt('" + chapter.Id + "', 10)", counted);
            // Opening the book stamps OpenDate in the store.
            Assert.NotEqual(DateTime.MinValue, (await _repository.GetAsync<LibraryItem>(item.Id)).OpenDate);
        }

        [Fact]
        public async Task MovingOnStoresTheChapterPageAndProgressAndReopensThere()
        {
            var item = await Open();

            _reader.NextChapterCommand.Execute(null);
            await Fixtures.Until(() => _reader.ChapterContent.Contains("the grey harbour wall"));
            var chapter = ChapterOf("chapter1.html");
            Assert.Same(chapter, _reader.CurrentChapter);
            // Moving on saves the new chapter and a read progress of 16.
            await Fixtures.Until(() => Stored(item).LastChapterId == chapter.Id && Stored(item).ReadProgress == 16);
            // Lets those saves end before the page change writes again.
            await Settle();

            _reader.CurrentPage = 3;

            await Fixtures.Until(() => Stored(item).LastPageNumber == 3);
            var stored = Stored(item);
            // The old reader stops listening, so only the new one answers the next choose.
            _messenger.Unregister(_reader);
            var reopened = new ReaderViewModel(_messenger, new ThreadDispatcher(), _crypto, _repository, new DesktopConfigProvider());
            reopened.ItemEvent = () => { };
            // The copy read back from the store, so the position comes from what was saved.
            _catalog.ChooseItemCommand.Execute(stored);
            await Fixtures.Until(() => reopened.ChapterContent != null);
            Assert.Equal("chapter1.html", reopened.CurrentChapter.Source);
            Assert.Equal(3, reopened.CurrentPage);
        }

        [Fact]
        public async Task SearchListsAndHighlightsThePhraseOnlyForThreeToFiftyCharacters()
        {
            await Open();

            // Two characters, below the three-character minimum, so no search runs.
            _reader.SearchCommand.Execute("ha");
            await Task.Delay(500);
            Assert.Empty(_reader.SearchResults);

            // The result count each time the search reports that it has ended.
            var ends = new List<int>();
            // Records the result count each time IsSearchInProgress turns false.
            _reader.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "IsSearchInProgress" && !_reader.IsSearchInProgress)
                    ends.Add(_reader.SearchResults.Count);
            };
            // Also in chapter one's title, which the page does not show, and in its heading as "Harbour".
            _reader.SearchCommand.Execute("harbour");
            await Fixtures.Until(() => ends.Any());
            // The search ends once, with all four results.
            Assert.Equal(new[] { 4 }, ends);
            Assert.Equal(new[] { "chapter1.html", "chapter1.html", "chapter3.html", "notes.html" }, _reader.SearchResults.Select(r => r.Chapter.Source));
            // The stored chapter content keeps the heading's own casing inside a numbered
            // highlight span.
            Assert.Contains("<h1>Chapter One: The <span class='SearchResult SearchResult1'>Harbour</span> at Dawn</h1>", ChapterOf("chapter1.html").Content);

            // Choosing the third result moves the reader to its chapter and shows the highlights.
            _reader.CurrentSearchResult = _reader.SearchResults[2];
            await Fixtures.Until(() => _reader.ChapterContent.Contains("SearchResult"));
            Assert.Same(ChapterOf("chapter3.html"), _reader.CurrentChapter);

            _reader.ClearSearchCommand.Execute(null);
            Assert.Empty(_reader.SearchResults);
            // Clearing drops both the results and the highlighted content kept on the chapter.
            Assert.Null(ChapterOf("chapter1.html").Content);
        }

        [Fact]
        public async Task APhraseAcrossANoteLinkIsFoundOnce()
        {
            await Open();

            // The phrase runs from the end of a sentence into the note number after it.
            _reader.SearchCommand.Execute("Grandfather. 1");

            await Fixtures.Until(() => _reader.SearchResults.Count == 1 && !_reader.IsSearchInProgress);
            Assert.Equal("chapter3.html", _reader.SearchResults[0].Chapter.Source);
            // One result, highlighted in two spans: one before the note link and one inside it.
            Assert.Contains("<span class='SearchResult SearchResult1'>grandfather.</span><a href=\"notes.html#n1\" class=\"noteref\"><span class='SearchResult SearchResult1'>1</span></a>", ChapterOf("chapter3.html").Content);
        }

        [Fact]
        public async Task ABookmarkAndANoteSavedForTheAnnouncedChapterComeBackWithTheBook()
        {
            var item = await Open();
            _reader.NextChapterCommand.Execute(null);
            await Fixtures.Until(() => _reader.CurrentChapter.Source == "chapter1.html");
            // Waits for the chapter change to be saved before BrowserEvents writes against it.
            await Settle();

            // Neither call names a chapter; both go to chapter one, the chapter the reader last
            // announced.
            _browserEvents.SaveBookmark(new Bookmark { Position = 120 });
            _browserEvents.SaveNote(new Note { Position = 40, Text = "mail boat" });

            var chapter = (await _repository.GetChaptersAsync(item)).Single(c => c.Source == "chapter1.html");
            Assert.Equal(120, Assert.Single(chapter.Bookmarks).Position);
            Assert.Equal("mail boat", Assert.Single(chapter.Notes).Text);
            // GetBookmarks gives the announced chapter's bookmarks.
            Assert.Equal(120, Assert.Single(_browserEvents.GetBookmarks()).Position);
        }

        [Fact]
        public async Task ReadAloudKeepsWhichPageItHasTextFor()
        {
            await Open();
            _reader.CurrentPage = 2;

            _reader.WriteTextCommand.Execute("Maren Holt woke before the gulls.");
            // Polls the store until the written text is there.
            await Fixtures.Until(() => _repository.GetText() != string.Empty);
            _reader.GetTextCommand.Execute(null);

            // CurrentText names the chapter and page; for page 2 it is the chapter id followed by
            // "_2".
            Assert.Equal(_reader.CurrentChapter.Id + "_2", _reader.CurrentText);
        }

        [Fact]
        public async Task ReadingSettingsApplyToTheNextChapter()
        {
            await Open();
            var config = new DesktopConfigProvider();
            // The theme is a saved setting, so it is put back in the finally block even if the
            // test fails.
            var theme = config.BodyClass;
            try
            {
                _reader.UpdateBodyClassCommand.Execute(BodyClass.black);
                _reader.NextChapterCommand.Execute(null);
                await Fixtures.Until(() => _reader.ChapterContent.Contains("the grey harbour wall"));

                // A fresh provider reads black, so the setting was saved, not only held in memory.
                Assert.Equal(BodyClass.black, new DesktopConfigProvider().BodyClass);
                // The new chapter is styled with the black theme.
                Assert.Contains("class=\"BlackBook\"", _reader.ChapterContent);
            }
            finally
            {
                config.BodyClass = theme;
                config.Save();
            }
        }
    }
}
