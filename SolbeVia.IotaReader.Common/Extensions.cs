using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SolbeVia.IotaReader.Common
{
  public interface IFluent
  {
    Type GetType();
  }

  public static class Extensions
  {
    /// <summary>
    /// Every item of the sequence followed by all its descendants, depth first.
    /// </summary>
    public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
    {
      return source.SelectMany(item => item.FlattenHierarchy(children));
    }

    /// <summary>
    /// The item followed by all its descendants, depth first.
    /// </summary>
    public static IEnumerable<T> FlattenHierarchy<T>(this T item, Func<T, IEnumerable<T>> children)
    {
      return new[] { item }.Concat(children(item).Flatten(children));
    }

    /// <summary>
    /// The whole uncompressed content of a zip entry, in a buffer of its length; a single Read may
    /// return less.
    /// </summary>
    public static byte[] ReadAllBytes(this ZipArchiveEntry entry)
    {
      var data = new byte[entry.Length];
      using (var stream = entry.Open())
        stream.CopyTo(new MemoryStream(data));
      return data;
    }

    public static string With(this string format, params object[] args)
    {
      return string.Format(format, args);
    }
  }
}
