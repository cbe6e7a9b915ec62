/*
 * Same static, process-wide registry as FolderList, holding Pages entries that all callers share,
 * with lookup and existence checks by Id and checks on the count.
 */
using System;
using System.Collections.Generic;

namespace SolbeVia.IotaReader.Common
{
   internal static class PagesList
    {
       private static List<Pages> _list;
       private static Pages thisPage;
       static PagesList()
       {
           _list = new List<Pages>();
       }

       /// <summary>
       /// No check for an existing Id, so the same Id can be recorded twice and GetPage then
       /// returns the earlier entry.
       /// </summary>
       public static void Record(Pages value)
       {
           _list.Add(value);
       }

       public static void Display()
       {
           foreach (var check in _list)
           {
               Console.WriteLine(check);
           }
       }

       public static List<Pages> GetPages() { return _list; }
       /// <summary>
       /// Returns the first entry with a matching Id, or null; ItemExists answers the same question
       /// with FindIndex, true for any index of 0 or above.
       /// </summary>
       public static Pages GetPage(int id)
       {
           thisPage = null;

           foreach (var page in _list)
           {
               if (page.Id == id)
               {
                   thisPage = page;
                   break;
               }
           }

           return thisPage;
       }
       public static Boolean ItemExists(int id)
       {
           if (_list.FindIndex(item => item.Id == id) >= 0) { return true; }
           return false;
       }

       /// <summary>
       /// True only on an exact count match, unlike HasAtLeast, which accepts any count of x or
       /// more.
       /// </summary>
       public static Boolean HasExactly(int count)
       {
           if (count == _list.Count) { return true; }
           return false;
       }


       public static Boolean HasAtLeast(int x)
       {
           return _list.Count >= x;
       }

       public static void ClearList()
       {
           _list.Clear();
       }
    }
}
