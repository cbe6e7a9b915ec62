/*
 * The reader's data model: enums for sorting and display settings, stored entities from product
 * types down to bookmarks and notes, and plain holders for session, grouping, search and page
 * counts. LibraryItem and Chapter form a tree: a book holds its top chapters, and each chapter
 * holds its children and points back to Parent. Only the properties that call MvvmLight's Set
 * raise change notification; plain auto-properties do not.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;

namespace SolbeVia.IotaReader.Common
{
  public enum SortType
  {
    Books,
    Periodics,
    Authors,
    Last
  }

  /// <summary>
  /// The settings store this as a byte whose default 0 is white.
  /// </summary>
  public enum BodyClass
  {
    white,
    black,
    other
  }

  /// <summary>
  /// The settings store this as a byte whose default 1 is justify.
  /// </summary>
  public enum TextAlign
  {
    left,
    justify,
    right
  }

  /// <summary>
  /// Stored entities: a new one is dirty, and the readers clear the flag when they load one.
  /// </summary>
  public abstract class Entity : ObservableObject
  {
    protected Entity()
    {
      IsDirty = true;
    }

    /// <summary>
    /// Stays 0 until something assigns it.
    /// </summary>
    public int Id { get; set; }

    public bool IsDirty { get; set; }
  }

  /// <summary>
  /// The settings keep this object whole as SelectedLanguage.
  /// </summary>
  public class Languages
  {
    public string Code { get; set; }
    public string Name { get; set; }
    public int Number { get; set; }
  }

  public class ProductType : Entity
  {
    public string Name { get; set; }
  }

  public class Folder : Entity
  {
    public string Name { get; set; }
    public ProductType Type { get; set; }
  }

  public class ProcessName : Entity
  {
    public string Name { get; set; }
  }

  public class LibraryItem : Entity
  {
    private bool _isDownloading;
    private bool _isDownloaded;

    /// <summary>
    /// Chapters exists from construction, so chapters can be added without a null check.
    /// </summary>
    public LibraryItem()
    {
      Chapters = new ObservableCollection<Chapter>();
    }

    public Folder Folder { get; set; }
    public ProductType Type { get; set; }
    public string Author { get; set; }
    public string[] Categories { get; set; }
    public byte[] CoverImage { get; set; }
    public string Description { get; set; }
    public DateTime Buyout { get; set; }
    public DateTime ExpireDate { get; set; }
    public DateTime InsertDate { get; set; }
    public DateTime UpdateDate { get; set; }
    public DateTime OpenDate { get; set; }
    public int LastChapterId { get; set; }
    public int LastPageNumber { get; set; }
    public int ReadProgress { get; set; }
    public int CurrentProgress { get; set; }
    public string Language { get; set; }
    public string Publisher { get; set; }
    public int Size { get; set; }
    public string Title { get; set; }
    public short Version { get; set; }
    public int Volume { get; set; }
    /// <summary>
    /// The private setter means only the contents change; the collection stays the one made in the
    /// constructor, so bindings to it stay valid.
    /// </summary>
    public ObservableCollection<Chapter> Chapters { get; private set; }

    /// <summary>
    /// Set raises PropertyChanged only when the value actually differs.
    /// </summary>
    public bool IsDownloading
    {
      get { return _isDownloading; }
      set { Set(() => IsDownloading, ref _isDownloading, value); }
    }

    public bool IsDownloaded
    {
      get { return _isDownloaded; }
      set { Set(() => IsDownloaded, ref _isDownloaded, value); }
    }
  }

  public class Chapter : Entity
  {
    private bool _isSelected;

    public Chapter()
    {
      Chapters = new ObservableCollection<Chapter>();
      Bookmarks = new List<Bookmark>();
      Notes = new List<Note>();
    }

    public int PlayOrder { get; set; }
    public string Title { get; set; }
    public int LastPage { get; set; }
    public string Source { get; set; }
    public string Content { get; set; }
    public LibraryItem LibraryItem { get; set; }
    /// <summary>
    /// Null for a top-level chapter; TableOfContentReader sets it for nested ones.
    /// </summary>
    public Chapter Parent { get; set; }
    public ObservableCollection<Chapter> Chapters { get; private set; }
    public IList<Bookmark> Bookmarks { get; private set; }
    public IList<Note> Notes { get; private set; }

    public bool IsSelected
    {
      get { return _isSelected; }
      set { Set(() => IsSelected, ref _isSelected, value); }
    }
  }

  public class Bookmark : Entity
  {
    public int Position { get; set; }
  }

  public class Note : Entity
  {
    public int Position { get; set; }
    public string Text { get; set; }
  }

  /// <summary>
  /// After a refused login Token is null. When there was no answer at all, Username is null too.
  /// </summary>
  public class SessionToken
  {
    public string Token { get; set; }
    public string Username { get; set; }
  }

  /// <summary>
  /// What the last successful login told about the user, and the newer version the server offers.
  /// </summary>
  public static class StaticSession
  {
    /// <summary>
    /// BackendProxy.LoginAsync sets these on each successful login; being static, they are shared
    /// by the whole process.
    /// </summary>
    public static string UserId { get; set; }
    public static string Username { get; set; }
    public static string Version { get; set; }
  }

  public class AuthorProducts
  {
    public AuthorProducts(string author, IEnumerable<LibraryItem> items)
    {
      Author = author;
      // ToList copies the sequence, so a lazy query runs once and later changes to the source
      // don't show here.
      Products = items.ToList();
    }

    public string Author { get; private set; }
    public IList<LibraryItem> Products { get; private set; }
  }

  public class SearchResult
  {
    public Chapter Chapter { get; set; }
    public string[] ShortText { get; set; }
    public string CssClass { get; set; }
  }

  /// <summary>
  /// One chapter's page count from ObjectForScriptingHelper; Id is the chapter's id.
  /// </summary>
  public class Pages
  {
    public int Id { get; set; }
    public int Count { get; set; }
  }
}
