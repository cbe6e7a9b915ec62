/*
 * Runs the reading screen for encrypted e-books. Selecting a library item saves its open date,
 * loads the epub bytes from the repository, builds the chapter list in play order and opens the
 * last-read chapter and page. Setting CurrentChapter decrypts and decompresses that chapter from
 * the zip archive. It then fills an HTML template with the chapter body, stylesheet, notes body,
 * display settings and inline images, and saves page and progress. Search walks every chapter and
 * wraps matches in numbered spans inside each chapter's cached Content, collecting SearchResults.
 * SelectLibraryItem must run before navigation or search, because both rely on _chapters and
 * _currentEpub.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using HtmlAgilityPack;
using GalaSoft.MvvmLight.Messaging;
using SolbeVia.IotaReader.Common.Properties;
using Ionic.Zlib;

namespace SolbeVia.IotaReader.Common
{
  /// <summary>
  /// Holds reader state and commands; each settable property raises a change notification so bound
  /// views refresh.
  /// </summary>
  public class ReaderViewModel : MVVMObject
  {
    #region Private

    /// <summary>
    /// Name of the archive entry holding the book key. GetChapterContent decrypts it with the
    /// private key before it decrypts any chapter.
    /// </summary>
    private const string EPUB_KEY_FILE = "key";
    /// <summary>
    /// Markers replaced by plain string substitution in the two resource templates; each has effect
    /// only where it appears literally in the template.
    /// </summary>
    private const string CONTENT_PLACEHOLDER = "*****ContentPlaceHolder*****";
    private const string SCOLIO_PLACEHOLDER = "*****ScolioPlaceHolder*****";
    private const string BODY_CLASS_PLACEHOLDER = "*****BodyClassPlaceHolder*****";
    private const string START_PAGE_PLACEHOLDER = "*****StartPagePlaceHolder*****";
    private const string SLIDE_STATUS_PLACEHOLDER = "*****SlideStatusPlaceHolder*****";
    private const string CHAPTER_ID_PLACEHOLDER = "*****ChapterIdPlaceHolder*****";
    private const string STYLE_PLACEHOLDER = "*****StylePlaceHolder*****";
    private const string ZOOM_PLACEHOLDER = "*****FontSizePlaceHolder*****";
    private const string FONTS_PLACEHOLDER = "*****FontPlaceHolder*****";

    /// <summary>
    /// Stylesheet entry injected at STYLE_PLACEHOLDER. Single requires exactly one entry with this
    /// name, otherwise formatting throws.
    /// </summary>
    private const string CSS_FILE_NAME = "sample.css";
    /// <summary>
    /// Chapter Source whose body is injected at SCOLIO_PLACEHOLDER into every chapter formatted by
    /// either format method.
    /// </summary>
    private const string SCOLIO_SOURCE = "notes.html";

    private readonly IRepository _repository;
    private readonly ICryptoProvider _cryptoProvider;
    private readonly IMessenger _messenger;
    private readonly IThreadDispatcher _dispatcher;
    private readonly IConfigProvider _config;
    private string _chapterContent;
    private LibraryItem _currentLibraryItem;
    private Chapter _currentChapter;
    private SearchResult _currentSearchResult;
    
    /// <summary>
    /// PreviousChapter sets this just before assigning CurrentChapter, so the chapter is formatted
    /// to open at its saved last page. The setter resets it right after GoToChapterImpl.
    /// </summary>
    private bool goToLastPage;
    /// <summary>
    /// Lets the CurrentChapter setter re-show the same chapter after ClearSearch, so highlight
    /// spans are redrawn or dropped. It is cleared on the first chapter change made while results
    /// exist.
    /// </summary>
    private bool searchFirstHit;

    /// <summary>
    /// Chapters of the current item in PlayOrder, rebuilt each time CurrentLibraryItem is set;
    /// navigation and progress use index arithmetic on this order.
    /// </summary>
    public IList<Chapter> _chapters;
    public string _currentText;
    private int _pageCount;
    /// <summary>
    /// Raw epub archive bytes loaded in SelectLibraryItem. Every chapter, style and image read
    /// opens a fresh ZipArchive over them.
    /// </summary>
    private byte[] _currentEpub;
    /// <summary>
    /// Decrypted private key, filled on the first chapter load and reused for each later book-key
    /// decryption.
    /// </summary>
    private byte[] _privateKey;
    private int _currentPage;
    /// <summary>
    /// Stays false until the first chapter after selecting an item has been formatted. While false,
    /// FormatChapterContent starts at the item's saved LastPageNumber rather than page 0.
    /// </summary>
    private bool _chapterLoaded;
    private bool _isSearchInProgress;
    private int _slideStatus;

    #endregion

    #region Commands

    public ICommand LoadBookCommand { get; private set; }
    public ICommand SelectLibraryItemCommand { get; private set; }
    public ICommand NextChapterCommand { get; private set; }
    public ICommand PreviousChapterCommand { get; private set; }
    public ICommand GoToScolioCommand { get; private set; }
    
    public ICommand UpdateBodyClassCommand { get; private set; }
    
    
    public ICommand SearchCommand { get; private set; }
    public ICommand ClearSearchCommand { get; private set; }
    public ICommand SetFontFamilyCommand { get; set; }
    public ICommand WriteTextCommand { get; set; }
    public ICommand WriteLineCommand { get; set; }
    public ICommand GetTextCommand { get; set; }
    
    #endregion

    #region Delegates

    public delegate void PageEventAction(int v);
    public delegate void ItemEventAction();

    #endregion

#region Events
    /// <summary>
    /// Called without null checks: PageEvent gets 1 after PreviousChapter and 0 after NextChapter,
    /// and ItemEvent runs first in SelectLibraryItem. Both must be assigned before those run.
    /// </summary>
    public PageEventAction PageEvent { get; set; }
    public ItemEventAction ItemEvent { get; set; }
#endregion

    #region Properties

    public ObservableCollection<SearchResult> SearchResults { get; private set; }
    public bool IsSearchInProgress
    {
      get { return _isSearchInProgress; }
      set
      {
        _isSearchInProgress = value;
        RaisePropertyChanged(() => IsSearchInProgress);
      }
    }

    /// <summary>
    /// Choosing a result navigates to its chapter through the CurrentChapter setter; null only
    /// clears the selection.
    /// </summary>
    public SearchResult CurrentSearchResult
    {
      get { return _currentSearchResult; }
      set
      {
        _currentSearchResult = value;
        RaisePropertyChanged(() => CurrentSearchResult);
        if (value == null) return;
        CurrentChapter = value.Chapter;
      }
    }

    public string ChapterContent
    {
      get { return _chapterContent; }
      set
      {
        _chapterContent = value;
        RaisePropertyChanged(() => ChapterContent);
      }
    }

    public int PageCount
    {
      get { return _pageCount; }
      set
      {
        _pageCount = value;
        RaisePropertyChanged(() => PageCount);
      }
    }

    public int SlideStatus
    {
      get { return _slideStatus; }
      set
      {
        _slideStatus = value;
        RaisePropertyChanged(() => SlideStatus);
      }
    }

    /// <summary>
    /// The setter reads value.Chapters, so null throws. It rebuilds _chapters from Flatten over
    /// nested Chapters ordered by PlayOrder, which every navigation command depends on.
    /// </summary>
    public LibraryItem CurrentLibraryItem
    {
      get { return _currentLibraryItem; }
      set
      {
        _currentLibraryItem = value;
        _chapters = _currentLibraryItem.Chapters.Flatten(x => x.Chapters).OrderBy(x => x.PlayOrder).ToList();
        RaisePropertyChanged(() => CurrentLibraryItem);
      }
    }

    /// <summary>
    /// The main navigation path. It formats and shows the chapter, saves position and progress, and
    /// sends a ChapterChange carrying the new and previous chapters. Null is ignored, and
    /// re-setting the same chapter is ignored unless searchFirstHit is true.
    /// </summary>
    public Chapter CurrentChapter
    {
      get { return _currentChapter; }
      set
      {
        if (value == null || (_currentChapter == value && !searchFirstHit))
        {
          return;
        }
        // Once a search has results, the first chapter change clears the flag, so later
        // re-selections of the same chapter are skipped again.
        if (SearchResults.Any()) searchFirstHit = false;
        // Built before _currentChapter is overwritten, so the message still holds the previous
        // chapter.
        var chapterChange = new ChapterChange(value, _currentChapter);
        _currentChapter = value;
        GoToChapterImpl(_currentChapter, goToLastPage);
        goToLastPage = false;
        PageChanged();
        UpdateReadProgress();
        _messenger.Send(new GenericMessage<ChapterChange>(chapterChange));
        _currentChapter.IsSelected = true;
        
        RaisePropertyChanged(() => CurrentChapter);
      }
    }

    /// <summary>
    /// Zero is stored and announced but skips PageChanged, so it does not overwrite the saved
    /// position.
    /// </summary>
    public int CurrentPage
    {
      get { return _currentPage; }
      set
      {
        _currentPage = value;
        if (value != 0) PageChanged();
        RaisePropertyChanged(() => CurrentPage);
      }
    }

    public string CurrentText
    {
      get { return _currentText; }
      set
      {
        _currentText = value;
        RaisePropertyChanged(() => CurrentText);
      }
    }

#endregion

    /// <summary>
    /// Registers for item-change and sign-out messages and wires every command. Chapter commands
    /// are enabled only when an item is loaded and the current chapter is not at the relevant end
    /// of _chapters.
    /// </summary>
    public ReaderViewModel(IMessenger messenger, IThreadDispatcher dispatcher, ICryptoProvider cryptoProvider, IRepository repository, IConfigProvider config)
    {
      _messenger = messenger;
      _dispatcher = dispatcher;
      _cryptoProvider = cryptoProvider;
      _repository = repository;
      _config = config;

      SearchResults = new ObservableCollection<SearchResult>();

      _messenger.Register<GenericMessage<LibraryItemChanged>>(this, LibraryItemChanged);
      _messenger.Register<GenericMessage<Signout>>(this, Signout);

      LoadBookCommand = new DelegateCommand<LibraryItem>(LoadBook);
      SelectLibraryItemCommand = new DelegateCommand<LibraryItem>(SelectLibraryItem);
      UpdateBodyClassCommand = new DelegateCommand<BodyClass>(UpdateBodyClass);
      SearchCommand = new DelegateCommand<string>(Search);
      ClearSearchCommand = new DelegateCommand(ClearSearch);
      SetFontFamilyCommand = new DelegateCommand<string>(SetFontFamily);

      NextChapterCommand =
        new DelegateCommand(NextChapter, () => CurrentLibraryItem != null && CurrentChapter != _chapters.Last());
      PreviousChapterCommand =
        new DelegateCommand(PreviousChapter, () => CurrentLibraryItem != null && CurrentChapter != _chapters.First());
      // Same guard as NextChapterCommand, because GoToScolio targets the last chapter in play
      // order.
      GoToScolioCommand =
        new DelegateCommand(GoToScolio, () => CurrentLibraryItem != null && CurrentChapter != _chapters.Last());
      WriteTextCommand = new DelegateCommand<string>(WriteText);
      WriteLineCommand = new DelegateCommand<string>(WriteLine);
      GetTextCommand = new DelegateCommand(GetText);
    }

    
    /// <summary>
    /// Stores text under a key made of chapter id and page; for example, chapter 12 on page 3 gives
    /// "12_3".
    /// </summary>
    private async void WriteText(string text)
    {
      await _repository.SaveAsync<string>(text, CurrentChapter.Id + "_" + CurrentPage, false);
    }

    private async void WriteLine(string text)
    {
      await _repository.SaveAsync<string>(text, "", true);
    }

    public void GetText()
    {
      CurrentText = _repository.GetText();
    }

    private void SetFontFamily(string font)
    {
      _config.Font = font;
      _config.Save();
    }

    /// <summary>
    /// Nulling each result chapter's Content forces the next display to decrypt it again, which
    /// drops the spans Search wrote in. Setting searchFirstHit lets the current chapter be shown
    /// again.
    /// </summary>
    private void ClearSearch()
    {
      foreach (var searchResult in SearchResults)
      {
        searchResult.Chapter.Content = null;
      }
      SearchResults.Clear();
      searchFirstHit = true;
    }

    /// <summary>
    /// Turns line breaks and tabs into spaces, then shrinks runs of spaces twice. For example,
    /// "a\r\n\tb" becomes "a   b", then "a  b", then "a b".
    /// </summary>
    string StripBreaks(string str)
    {
      return str.Replace("\n", " ").Replace("\r", " ").Replace("\t", " ").Replace("  ", " ").Replace("  ", " ");
    }

    /// <summary>
    /// Finds the nearest common ancestor, either node itself included. It lists every ancestor of
    /// a, a included, then walks up from b until it meets one; returns null if they share none.
    /// </summary>
    public static HtmlNode Ancestor(HtmlNode a, HtmlNode b)
    {
      if (a == null) throw new ArgumentNullException("a");
      if (b == null) throw new ArgumentNullException("b");
      var ancestors = new List<HtmlNode>();
      while (a != null)
      {
        ancestors.Add(a);
        a = a.ParentNode;
      }

      while (b != null)
      {
        if (ancestors.Contains(b)) return b;
        b = b.ParentNode;
      }
      return null;
    }

    /// <summary>
    /// Depth counted from the node itself: a root gives 1 and its child gives 2. Search uses the
    /// difference to climb up to the children of a common ancestor.
    /// </summary>
    public static int Level(HtmlNode node)
    {
      int level = 0;
      while (node != null)
      {
        level++;
        node = node.ParentNode;
      }
      return level;
    }

    /// <summary>
    /// Ignores blank queries, queries shorter than 3 or longer than 50 characters, and calls made
    /// while searching or busy. Otherwise it loads each missing chapter and rewrites its cached
    /// Content with highlight spans, adding one SearchResult per wrapped hit.
    /// </summary>
    private async void Search(string text)
    {
      if (string.IsNullOrWhiteSpace(text) || text.Length < 3 || text.Length > 50 || IsSearchInProgress || IsBusy) return;
      IsSearchInProgress = true;
      text = text.Trim();
      ClearSearch();

      foreach (var chapter in _chapters)
      {
        // Uncached chapters are decrypted on a worker thread before being scanned.
        if (chapter.Content == null) await LoadChapterContent(chapter);
        var cleanContent = StripBreaks(chapter.Content);
        var document = new HtmlDocument();
        int resultIndex = 0;

        document.LoadHtml(cleanContent);
        var nodeOfChar = new List<HtmlNode>();
        // Selects non-blank text nodes under body, excluding script and style. A null result
        // becomes an empty collection, so a chapter with no text gives no hits.
        HtmlNodeCollection textNodes = document.DocumentNode.SelectNodes("//body/descendant-or-self::*[not(self::script or self::style)]/text()[not(normalize-space(.)='')]") ?? new HtmlNodeCollection(null);

        // Builds plainText by joining node texts, adding a space where one is missing, and fills
        // nodeOfChar alongside so nodeOfChar[i] owns plainText[i]. For example, nodes "ab" and "c"
        // give "ab c " with owners n1,n1,n1,n2,n2.
        var sb = new StringBuilder();
        for (int i = 0; i < textNodes.Count; i++)
        {
          var n = textNodes[i];
          var insertSpace = !n.InnerHtml.EndsWith(" ");
          sb.Append(n.InnerHtml);
          if (insertSpace) sb.Append(" ");
          for (int j = 0; j < n.InnerHtml.Length; j++)
          {
            nodeOfChar.Add(n);
          }
          if (insertSpace) nodeOfChar.Add(n);
        }
        var plainText = sb.ToString();

        var startPos = 0;
        var pos = plainText.IndexOf(text, startPos, StringComparison.OrdinalIgnoreCase);

        var touchedNodes = new HashSet<HtmlNode>();
        while (pos != -1)
        {
          // Maps the first and last matched characters back to their text nodes.
          var start = nodeOfChar[pos];
          var end = nodeOfChar[pos + text.Length - 1];
          // When both characters sit in one text node, Ancestor returns that node itself and no
          // climbing happens. Otherwise start and end climb to direct children of their common
          // ancestor.
          var ancestor = Ancestor(start, end);
          if (ancestor != null)
          {
            while (Level(start) - Level(ancestor) > 1) start = start.ParentNode;
            while (Level(end) - Level(ancestor) > 1) end = end.ParentNode;
            if (start != null && end != null && ancestor == Ancestor(start, end))
            {
              // The whole match lies in one text node. Every occurrence in its InnerHtml is
              // wrapped, and the node is remembered so later plainText hits in it are not wrapped
              // twice.
              if (start == end && start == ancestor)
              {
                if (!touchedNodes.Contains(start))
                {
                  var sx = start.InnerHtml;
                  int sxPos = 0;
                  int sxIndex = sx.IndexOf(text, sxPos, StringComparison.OrdinalIgnoreCase);
                  string shortStart = null;
                  string shortEnd = null;
                  while (sxIndex != -1)
                  {
                    var length = sx.Length;
                    var sb2 = new StringBuilder();
                    sb2.Append(sx);
                    sb2.Remove(sxIndex, text.Length);
                    // Each wrap takes the next number, giving classes "SearchResult
                    // SearchResult1", "SearchResult2" and so on; the matching CssClass is stored
                    // in the result.
                    sb2.Insert(sxIndex,
                               string.Format("<span class='SearchResult SearchResult{0}'>{1}</span>",
                                             ++resultIndex,
                                             sx.Substring(sxIndex, text.Length)));
                    sx = sb2.ToString();

                    // For one-word queries, the snippet holds up to three words on each side of
                    // the first word in the node that contains the query. Multi-word queries keep
                    // null context.
                    if (!text.Contains(" "))
                    {
                      var split = StripBreaks(start.InnerText).Split(' ');
                      var headIndex = Array.FindIndex(split, t => t.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) >= 0);
                      var sb3 = new StringBuilder();
                      for (int j = Math.Max(0, headIndex - 3); j < headIndex; j++)
                      {
                        sb3.Append(split[j]).Append(" ");
                      }
                      shortStart = sb3.ToString();
                      sb3.Clear();
                      for (int j = headIndex + 1; j < split.Length && j <= headIndex + 3; j++)
                      {
                        sb3.Append(split[j]).Append(" ");
                      }
                      shortEnd = sb3.ToString().Trim();
                    }
                    SearchResults.Add(new SearchResult
                                        {
                                          Chapter = chapter,
                                          ShortText = new[] { shortStart, text, shortEnd },
                                          CssClass = string.Format("SearchResult{0}", resultIndex)
                                        });
                    // Resumes after the inserted span: the old match end plus the growth in
                    // length. For example, a 4-character hit at 10 whose span adds 50 characters
                    // resumes at 64.
                    sxPos = sxIndex + text.Length + sx.Length - length;
                    sxIndex = sx.IndexOf(text, sxPos, StringComparison.OrdinalIgnoreCase);
                  }
                  start.InnerHtml = sx;
                  touchedNodes.Add(start);
                }
              }
              else
              {
                // The match crosses sibling nodes. Each query word is wrapped separately in every
                // sibling from start to end, and all spans share one result number.
                int startIndex = ancestor.ChildNodes.IndexOf(start);
                int endIndex = ancestor.ChildNodes.IndexOf(end);
                var words = text.Split(' ');
                bool first = true;
                bool foundNodeStart = false;
                for (int j = startIndex; j <= endIndex; j++)
                {
                  var node = ancestor.ChildNodes[j];
                  var sx = node.InnerHtml;
                  int sxPos = 0;
                  for (int k = 0; k < words.Length; k++)
                  {
                    var word = words[k];
                    int sxIndex = sx.IndexOf(word, sxPos, StringComparison.OrdinalIgnoreCase);
                    while (sxIndex != -1)
                    {
                      // Scans forward from the hit. Meeting '>' before any '<' means the hit is
                      // inside a tag, so it is skipped rather than wrapped.
                      bool isHtml = false;
                      for (int l = sxIndex; l < sx.Length; l++)
                      {
                        if (sx[l] == '<')
                        {
                          break;
                        }
                        if (sx[l] == '>')
                        {
                          isHtml = true;
                          break;
                        }
                      }
                      if (isHtml)
                      {
                        sxPos = sxIndex + word.Length;
                        sxIndex = sx.IndexOf(word, sxPos, StringComparison.OrdinalIgnoreCase);
                        continue;
                      }

                      var found = sx.Substring(sxIndex, word.Length);
                      var sb2 = new StringBuilder();
                      sb2.Append(sx);
                      sb2.Remove(sxIndex, word.Length);
                      // Only the first wrap in this match increments the counter; later words
                      // reuse that number.
                      sb2.Insert(sxIndex, first ?
                        string.Format("<span class='SearchResult SearchResult{0}'>{1}</span>", ++resultIndex, found) :
                        string.Format("<span class='SearchResult SearchResult{0}'>{1}</span>", resultIndex, found));
                      first = false;
                      int len = sx.Length;
                      sx = sb2.ToString();
                      sxPos = sxIndex + word.Length + sx.Length - len;
                      node.InnerHtml = sx;
                      sxIndex = sx.IndexOf(word, sxPos, StringComparison.OrdinalIgnoreCase);
                      foundNodeStart = true;
                    }
                  }
                }
                // One result per cross-node match, with no context words.
                if (foundNodeStart)
                {
                  SearchResults.Add(new SearchResult
                                      {
                                        Chapter = chapter,
                                        ShortText = new string[] { null, text, null },
                                        CssClass = string.Format("SearchResult{0}", resultIndex)
                                      });
                }
              }
            }
          }
          // Continues after the current match, so overlapping matches in plainText are not
          // reported.
          startPos = pos + text.Length;
          pos = plainText.IndexOf(text, startPos, StringComparison.OrdinalIgnoreCase);
        }
        // Writes the highlighted HTML back into the cache, where the next display of this chapter
        // shows it until ClearSearch nulls it.
        chapter.Content = document.DocumentNode.OuterHtml;
      }
      IsSearchInProgress = false;
    }

    /// <summary>
    /// Sign-out removes every messenger registration of this instance.
    /// </summary>
    private void Signout(GenericMessage<Signout> message)
    {
      _messenger.Unregister(this);
    }

    /// <summary>
    /// Copies the current page and chapter id onto the item and the chapter, then persists both.
    /// Does nothing until an item and a chapter are set.
    /// </summary>
    private async void PageChanged()
    {
      if (CurrentLibraryItem == null || CurrentChapter == null) return;
      CurrentLibraryItem.LastPageNumber = CurrentPage;
      CurrentLibraryItem.LastChapterId = CurrentChapter.Id;
      CurrentChapter.LastPage = CurrentPage;
      await _repository.SaveAsync(CurrentChapter);
      await _repository.SaveAsync(CurrentLibraryItem);
    }

    private void UpdateBodyClass(BodyClass body)
    {
      _config.BodyClass = body;
      _config.Save();
    }

    /// <summary>
    /// Treats the notes as the final chapter in play order.
    /// </summary>
    private void GoToScolio()
    {
      CurrentChapter = _chapters.Last();
    }

    /// <summary>
    /// Saves the chapter and raises the last-page flag before assigning CurrentChapter, so the
    /// setter opens the previous chapter at its end; then signals PageEvent(1). At index 0 nothing
    /// changes.
    /// </summary>
    private async void PreviousChapter()
    {
      var index = _chapters.IndexOf(CurrentChapter) - 1;
      if (index < 0 || index >= _chapters.Count()) return;

      await _repository.SaveAsync(CurrentChapter);

      var chapter = _chapters[index];
      CurrentPage = 99999;
      goToLastPage = true;
      CurrentChapter = chapter;
      PageEvent(1);
    }

    /// <summary>
    /// Counterpart of PreviousChapter: opens the next chapter from the start and signals
    /// PageEvent(0). Does nothing on the last chapter.
    /// </summary>
    private async void NextChapter()
    {
      var index = _chapters.IndexOf(CurrentChapter) + 1;
      if (index < 0 || index >= _chapters.Count()) return;

      await _repository.SaveAsync(CurrentChapter);

      var chapter = _chapters[index];
      CurrentChapter = chapter;
      CurrentPage = 0;
      PageEvent(0);
    }

    /// <summary>
    /// CurrentProgress is always updated, but ReadProgress only rises and is saved only then. When
    /// it rises on the last chapter, ReadProgress is set to 100.
    /// </summary>
    private async void UpdateReadProgress()
    {
      var currentIndex = _chapters.IndexOf(CurrentChapter);
      // Integer percent of chapters before the current one, truncated; for example, index 3 of 8
      // gives 37 and the first chapter gives 0.
      var progress = currentIndex * 100 / _chapters.Count();
      CurrentLibraryItem.CurrentProgress = progress;
      if (progress <= CurrentLibraryItem.ReadProgress) return;
      
      if (currentIndex == _chapters.Count - 1) progress = 100;
      CurrentLibraryItem.ReadProgress = progress;
      await _repository.SaveAsync(CurrentLibraryItem);
    }
    
    private void LibraryItemChanged(GenericMessage<LibraryItemChanged> message)
    {
      SelectLibraryItem(message.Content.Item);
    }

    /// <summary>
    /// Runs on the dispatcher. Stamps and saves the open date, blocks on loading the epub bytes,
    /// then opens the saved chapter or the first one and restores the saved page. Single throws if
    /// LastChapterId matches no chapter.
    /// </summary>
    private void SelectLibraryItem(LibraryItem item)
    {
      ItemEvent();
      _dispatcher.Invoke(
      () =>
    {
      _chapterLoaded = false;
      item.OpenDate = DateTime.Now;
      _repository.SaveAsync(item).Wait();
      
        // Read before any chapter change, because the CurrentChapter setter runs PageChanged,
        // which overwrites item.LastPageNumber.
        var lastPage = item.LastPageNumber;

      _currentEpub = _repository.GetEpubFileAsync(item.Id).Result;

      // Cleared through the field, not the setter, so the next assignment is never treated as the
      // same chapter.
      _currentChapter = null;
      CurrentLibraryItem = item;
      SlideStatus = 0;
      if (_currentChapter != null)
      {
        _chapterLoaded = false;
      }
      CurrentChapter = item.LastChapterId != 0 ? _chapters.Single(c => c.Id == item.LastChapterId) : item.Chapters[0];
      if (lastPage != 0)
      {
        CurrentPage = lastPage;
      }
    });
    }

    /// <summary>
    /// Maps the configured theme to a CSS class for BODY_CLASS_PLACEHOLDER; any value other than
    /// other or black gives "WhiteBook".
    /// </summary>
    private string BodyClassToClassName(BodyClass body)
    {
      switch (body)
      {
        case BodyClass.other:
          return "SepiaBook";
        case BodyClass.black:
          return "BlackBook";
        default:
          return "WhiteBook";
      }
    }

    /// <summary>
    /// Replaces each single-quoted img src with a base64 data URI. The data comes from the archive
    /// entry whose name equals the path's last segment, and Single throws on zero or several
    /// matches. Replace changes every occurrence of that path in the HTML.
    /// </summary>
    private string ConvertImagesToBase64SingleQuotes(string html, ZipArchive zip)
    {
      int startIndex = -1, searchStart = 0;
      while ((startIndex = html.IndexOf("<img src='", searchStart, StringComparison.CurrentCultureIgnoreCase)) != -1)
      {
        var fileStart = html.IndexOf("'", startIndex) + 1;
        var fileEnd = html.IndexOf("'", fileStart);
        var filePath = html.Substring(fileStart, fileEnd - fileStart);
        var fileParts = filePath.Split('/');
        var fileName = fileParts[fileParts.Length - 1];
        var file = zip.Entries.Single(f => f.Name == fileName);
        var buf = file.ReadAllBytes();
        var base64String = Convert.ToBase64String(buf);
        html = html.Replace(filePath, string.Format("data:image/jpg;base64,{0}", base64String));
        searchStart = fileEnd;
      }
      return html;
    }

    /// <summary>
    /// Same conversion for double-quoted src, but any exception while reading an entry is written
    /// to the console and that src stays as is. Finishes with the single-quoted pass.
    /// </summary>
    private string ConvertImagesToBase64DoubleQuotes(string html, ZipArchive zip)
    {
      int startIndex = -1, searchStart = 0;
      while ((startIndex = html.IndexOf("<img src=\"", searchStart, StringComparison.CurrentCultureIgnoreCase)) != -1)
      {
        var fileStart = html.IndexOf("\"", startIndex) + 1;
        var fileEnd = html.IndexOf("\"", fileStart);
        var filePath = html.Substring(fileStart, fileEnd - fileStart);
        var fileParts = filePath.Split('/');
        var fileName = fileParts[fileParts.Length - 1];
        var file = zip.Entries.SingleOrDefault(f => f.Name == fileName);
        searchStart = fileEnd;
        try
        {
          var buf = file.ReadAllBytes();
          var base64String = Convert.ToBase64String(buf);
          html = html.Replace(filePath, string.Format("data:image/jpg;base64,{0}", base64String));
        }
        catch (Exception ex)
        {
          System.Console.WriteLine(ex);
        }
      }
      return ConvertImagesToBase64SingleQuotes(html, zip);
    }

    /// <summary>
    /// Decrypts the book key from the key entry with the cached private key. It then decrypts the
    /// chapter entry, zlib-decompresses it and decodes it as UTF-8. Sources containing "cover" in
    /// any case are returned without decryption, with a Cover class added after each ".jpg\"".
    /// </summary>
    public string GetChapterContent(Chapter chapter)
    {
      if (_privateKey == null) _privateKey = _cryptoProvider.DecryptPrivateKey(_repository.GetPrivateKeyAsync().Result);
      
      string content;
      using (var zip = new ZipArchive(new MemoryStream(_currentEpub)))
      {
        // Entries are matched by file name only, so folders inside the archive are ignored.
        var file = zip.Entries.FirstOrDefault(z => z.Name == chapter.Source);
        var keyFile = zip.Entries.Single(z => z.Name == EPUB_KEY_FILE);
        var keyContent = keyFile.ReadAllBytes();
        
        var epubKey = _cryptoProvider.DecryptEpubKey(keyContent, _privateKey);
        var fileContent = file.ReadAllBytes();

        if (chapter.Source.ToLower().Contains("cover"))
        {
          return Encoding.UTF8.GetString(fileContent, 0, fileContent.Length).Replace(".jpg\"", ".jpg\" class=\"Cover\"");
        }

        fileContent = _cryptoProvider.DecryptChapter(fileContent, epubKey);
        var decompressedFile = ZlibStream.UncompressBuffer(fileContent);
        content = Encoding.UTF8.GetString(decompressedFile, 0, decompressedFile.Length);
      }
      return content;
    }

    /// <summary>
    /// Fills chapter.Content on a thread-pool thread; a null chapter is ignored.
    /// </summary>
    private Task LoadChapterContent(Chapter chapter)
    {
      return Task.Run(() =>
        {
          if (chapter == null) return;
          if (_privateKey == null) _privateKey = _cryptoProvider.DecryptPrivateKey(_repository.GetPrivateKeyAsync().Result);

          chapter.Content = GetChapterContent(chapter);
          
        });
    }

    /// <summary>
    /// Fills the template with the chapter body, start page, slide status, theme, zoom, font,
    /// inline images, style and notes body. With goToLastPage the start page is lastPage. Otherwise
    /// it is the item's LastPageNumber for the first chapter after selection, and 0 afterwards.
    /// </summary>
    private string FormatChapterContent(string content, bool goToLastPage, int lastPage = 0)
    {
      
      string styleContent = null;
      
      var zip = new ZipArchive(new MemoryStream(_currentEpub));
      var styleFile = zip.Entries.Single(z => z.Name == CSS_FILE_NAME);

      var fileContent = styleFile.ReadAllBytes();
      styleContent = Encoding.UTF8.GetString(fileContent, 0, fileContent.Length);

      string template = Resources.ReaderContentTemplate;

      var scolio = _chapters.FirstOrDefault(c=> c.Source == SCOLIO_SOURCE);
      string scolioBody = string.Empty;
      if(scolio != null) {
        // Blocks until the notes chapter is decrypted again; LoadChapterContent reloads even when
        // Content is cached.
        LoadChapterContent(scolio).Wait();
        scolioBody = scolio.Content;
      }

      // Keeps the text between the first "<body>" and the next "</body>". For example,
      // "<html><body><p>x</p></body>" leaves "<p>x</p>".
      content = content.Substring(content.IndexOf("<body>") + 6);
      content = content.Substring(0, content.IndexOf("</body>"));
      if (scolio != null)
      {
        scolioBody = scolioBody.Substring(scolioBody.IndexOf("<body>") + 6);
        scolioBody = scolioBody.Substring(0, scolioBody.IndexOf("</body>"));
      }

      var replacedContent = template.Replace(CONTENT_PLACEHOLDER, content);
      if (goToLastPage)
      {
        replacedContent = replacedContent.Replace(START_PAGE_PLACEHOLDER, lastPage != 0 ? lastPage.ToString() : "0"); 
      }
      else
      {
        replacedContent = replacedContent.Replace(START_PAGE_PLACEHOLDER, !_chapterLoaded ? _currentLibraryItem.LastPageNumber.ToString() : "0");
      }
      replacedContent = replacedContent.Replace(SLIDE_STATUS_PLACEHOLDER, _slideStatus.ToString());
      replacedContent = replacedContent.Replace(BODY_CLASS_PLACEHOLDER, BodyClassToClassName(_config.BodyClass));
      replacedContent = replacedContent.Replace(ZOOM_PLACEHOLDER, _config.Zoom.ToString());
      replacedContent = replacedContent.Replace(FONTS_PLACEHOLDER, _config.Font);

      // Images are inlined before style and notes are substituted, so img tags inside the notes
      // body or stylesheet keep their paths.
      replacedContent = ConvertImagesToBase64DoubleQuotes(replacedContent, zip);
      replacedContent = replacedContent.Replace(STYLE_PLACEHOLDER, styleContent);
      replacedContent = replacedContent.Replace(SCOLIO_PLACEHOLDER, scolioBody);

      zip.Dispose();

      return replacedContent;
    }
    
    /// <summary>
    /// Variant on the second template: it takes a chapter id instead of start page and slide
    /// status, and does not inline images.
    /// </summary>
    public string FormatChapterContent2(string content, int id)
    {

      string styleContent = null;

      var zip = new ZipArchive(new MemoryStream(_currentEpub));
      var styleFile = zip.Entries.Single(z => z.Name == CSS_FILE_NAME);

      var fileContent = styleFile.ReadAllBytes();
      styleContent = Encoding.UTF8.GetString(fileContent, 0, fileContent.Length);

      string template = Resources.ReaderContentTemplate2;

      var scolio = _chapters.FirstOrDefault(c => c.Source == SCOLIO_SOURCE);
      string scolioBody = string.Empty;
      if (scolio != null)
      {
        LoadChapterContent(scolio).Wait();
        scolioBody = scolio.Content;
      }

      content = content.Substring(content.IndexOf("<body>") + 6);
      content = content.Substring(0, content.IndexOf("</body>"));
      if (scolio != null)
      {
        scolioBody = scolioBody.Substring(scolioBody.IndexOf("<body>") + 6);
        scolioBody = scolioBody.Substring(0, scolioBody.IndexOf("</body>"));
      }

      var replacedContent = template.Replace(CONTENT_PLACEHOLDER, content)
        .Replace(BODY_CLASS_PLACEHOLDER, BodyClassToClassName(_config.BodyClass))
        .Replace(CHAPTER_ID_PLACEHOLDER, id.ToString())
        .Replace(ZOOM_PLACEHOLDER, _config.Zoom.ToString())
        .Replace(FONTS_PLACEHOLDER, _config.Font)
        .Replace(STYLE_PLACEHOLDER, styleContent)
        .Replace(SCOLIO_PLACEHOLDER, scolioBody);

      zip.Dispose();

      return replacedContent;
    }

    /// <summary>
    /// Loads content when it is missing, formats it with the chapter's saved LastPage and publishes
    /// ChapterContent. It then marks _chapterLoaded, so later chapters start at page 0 unless
    /// opening at their end. Being async void, its caller continues while an uncached chapter is
    /// still loading.
    /// </summary>
    private async void GoToChapterImpl(Chapter chapter, bool goToLastPage)
    {
      if (string.IsNullOrWhiteSpace(chapter.Content))
      {
        await LoadChapterContent(chapter);
      }
      
      var content = FormatChapterContent(chapter.Content, goToLastPage, chapter.LastPage);
      ChapterContent = content;
      // Routes through the setter when this chapter is not current, so position and progress get
      // saved too.
      if (CurrentChapter != chapter)
      {
        CurrentChapter = chapter;
      }

      _chapterLoaded = true;
    }
    /// <summary>
    /// Sets the item and rebuilds _chapters without opening a chapter; SelectLibraryItem does the
    /// full opening.
    /// </summary>
    private async void LoadBook(LibraryItem item)
    {
      CurrentLibraryItem = item;
    }
  }
}
