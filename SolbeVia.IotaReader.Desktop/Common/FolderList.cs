/*
 * Keeps one process-wide list of folders in static state that every caller shares, with helpers to
 * add, look up by Id, test and clear it; nothing locks the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVia.IotaReader.Common
{
    internal static class FolderList 
    {
        private static List<Folder> _list;
        private static Folder thisFolder;
        static FolderList()
        {
            _list = new List<Folder>();
        }

        public static void Record(Folder value)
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

        /// <summary>
        /// Hands out the shared list itself, so changes a caller makes to it change the stored
        /// folders.
        /// </summary>
        public static List<Folder> GetFolders() { return _list; }

        public static Boolean HasFolder(Folder folder)
        {
            return _list.Contains(folder);
        }

        /// <summary>
        /// Linear search returning the first folder whose Id matches, or null; the result is also
        /// left in the static thisFolder field.
        /// </summary>
        public static Folder GetFolder(int id)
        {
            thisFolder = null;
            foreach (var folder in _list)
            {
                if (folder.Id == id)
                {
                    thisFolder = folder;
                    break;
                }
            }

            return thisFolder;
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
