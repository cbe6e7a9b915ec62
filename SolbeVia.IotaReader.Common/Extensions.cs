using System;
using System.Collections.Generic;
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

    public static string With(this string format, params object[] args)
    {
      return string.Format(format, args);
    }
  }
}
