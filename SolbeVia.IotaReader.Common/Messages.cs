/*
 * Message payloads: each class stands for one event and carries its data. The three empty classes
 * carry nothing and signal by their type alone.
 */
namespace SolbeVia.IotaReader.Common
{
  public class LanguageChanged
  {
    /// <summary>
    /// Carries the whole Languages object, code, name and number, not just a code.
    /// </summary>
    public LanguageChanged(Languages languages)
    {
      Languages = languages;
    }

    public Languages Languages { get; private set; }
  }

  public class LoginNotification
  {
    public LoginNotification(string username, bool success)
    {
      Username = username;
      Success = success;
    }

    public string Username { get; private set; }
    public bool Success { get; private set; }
  }

  public class ConnectionProblem
  {
    /// <summary>
    /// Unlike the other messages, Success can still be changed after construction.
    /// </summary>
    public ConnectionProblem(bool success)
    {
      Success = success;
    }

    public bool Success { get; set; }
  }

  public class LibraryItemChanged
  {
    public LibraryItemChanged(LibraryItem item)
    {
      Item = item;
    }

    public LibraryItem Item { get; private set; }
  }

  public class ChapterChange
  {
    public ChapterChange(Chapter newChapter, Chapter oldChapter)
    {
      NewChapter = newChapter;
      OldChapter = oldChapter;
    }

    public Chapter NewChapter { get; private set; }
    public Chapter OldChapter { get; private set; }
  }

  /// <summary>
  /// Has no constructor, so it is filled with an object initializer.
  /// </summary>
  public class ContentChange
  {
    public Chapter NewChapter { get; set; }
  }

  public class SyncProducts
  {
  }

  public class Signout
  {
  }

  public class DoLogin
  {
  }
}
