using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SolbeVia.IotaReader.Common
{
  /// <summary>
  /// Reads the navPoints of a toc.ncx into chapters, nested as in the file.
  /// </summary>
  public class TableOfContentReader : ITableOfContentReader
  {
    public IEnumerable<Chapter> Parse(Stream stream)
    {
      var root = XDocument.Load(stream).Root;
      var ns = root.Name.Namespace;
      return root.Element(ns + "navMap").Elements(ns + "navPoint").Select(p => ReadNavPoint(p, null, ns)).ToList();
    }

    /// <summary>
    /// Source is the bare file name of content/@src, e.g. "Text/ch1.html#p2" gives "ch1.html",
    /// since the reader finds chapters by zip entry name.
    /// </summary>
    private static Chapter ReadNavPoint(XElement point, Chapter parent, XNamespace ns)
    {
      var source = (string)point.Element(ns + "content").Attribute("src");
      var chapter = new Chapter
      {
        Title = ((string)point.Element(ns + "navLabel").Element(ns + "text")).Trim(),
        PlayOrder = (int)point.Attribute("playOrder"),
        Source = source.Split('#')[0].Split('/').Last(),
        Parent = parent
      };
      foreach (var child in point.Elements(ns + "navPoint"))
        chapter.Chapters.Add(ReadNavPoint(child, chapter, ns));
      return chapter;
    }
  }
}
