/*
 * Builds the data for a six-group side menu: profile, languages, settings, shops, library and
 * folders. Each group and entry gets a key, colours, an optional image path and a label. Most
 * labels come from the WPF application resources, so they follow the current language dictionary.
 * Load reads the session's user name and version, and the folder list, at the moment it is called,
 * then appends the groups to Groups in a fixed order.
 */
using System;
using System.Collections.Generic;

using System.Windows;

namespace SolbeVia.IotaReader.Desktop.Store
{
    using SolbeVia.IotaReader.Common;
    using SolbeVia.IotaReader.Desktop.Views;

    public class MenuData
    {
        private readonly IRepository _repository;
        private static CatalogViewModel cvm;
        private readonly IThreadDispatcher _dispatcher;
        private CatalogView cv;

		

		/// <summary>
		/// Filled only by Load, which appends to it and never clears it, so a second call on the
		/// same instance leaves twelve groups, with each key from "1" to "6" appearing twice.
		/// </summary>
		public IList<MenuGroup> Groups = new List<MenuGroup>();

        /// <summary>
        /// Application.Current must be available, and every looked-up resource key must exist and
        /// hold a string. FindResource throws when a key is missing, and the cast throws if the
        /// value is not a string.
        /// </summary>
        public void Load()
        {
            var username = StaticSession.Username;

            // Colours are ARGB hex strings: "f2" is a nearly opaque alpha over a dark grey. The
            // profile group below uses the same alpha over black so that it stands out from the
            // rest.
            var background = "#f23c3c3c";
            var foreground = "#ffffff";

            var language = (string)Application.Current.FindResource("m_languages");
            var settings = (string)Application.Current.FindResource("m_settings");
            var shops = (string)Application.Current.FindResource("m_shops");
            var library = (string)Application.Current.FindResource("m_library");
            var folders = (string)Application.Current.FindResource("m_folders");

            // The profile group is labelled with the session user name rather than a resource
            // string. Group keys "1" to "6" match the order in which the groups are added at the
            // end.
            var mprofile = new MenuGroup { Key = "1", ImagePath = "/Assets/Images/avatar.png", Background = "#f2000000", Foreground = foreground, Name = username, SubGroups = new List<MenuGroup>(), Entries = new List<MenuEntry>() };
            var mlang = new MenuGroup { Key = "2", ImagePath = "/Assets/Images/language.png", Background = background, Foreground = foreground, Name = language, SubGroups = new List<MenuGroup>(), Entries = new List<MenuEntry>() };
            var msettings = new MenuGroup { Key = "3", ImagePath = "/Assets/Images/settings.png", Background = background, Foreground = foreground, Name = settings, SubGroups = new List<MenuGroup>(), Entries = new List<MenuEntry>() };
            var mshops = new MenuGroup { Key = "4", ImagePath = "/Assets/Images/shops.png", Background = background, Foreground = foreground, Name = shops, SubGroups = new List<MenuGroup>(), Entries = new List<MenuEntry>() };
            var mlibrary = new MenuGroup { Key = "5", ImagePath = "/Assets/Images/library.png", Background = background, Foreground = foreground, Name = library, SubGroups = new List<MenuGroup>(), Entries = new List<MenuEntry>() };
            var mfolders = new MenuGroup { Key = "6", ImagePath = "/Assets/Images/folders.png", Background = background, Foreground = foreground, Name = folders, SubGroups = new List<MenuGroup>(), Entries = new List<MenuEntry>() };

            //eng, geo,rus
            mlang.Entries.Add(new MenuEntry { Key = "english", Foreground = foreground, Name = "English" });
            mlang.Entries.Add(new MenuEntry { Key = "georgian", Foreground = foreground, Name = "ქართული" });
            mlang.Entries.Add(new MenuEntry { Key = "russian", Foreground = foreground, Name = "Русский" });

            var about = (string)Application.Current.FindResource("m_about");
            var sincronisation = (string)Application.Current.FindResource("m_sync");
            var cache = (string)Application.Current.FindResource("m_cache");
            var newversion = (string)Application.Current.FindResource("m_newversion");
            msettings.Entries.Add(new MenuEntry { Key = "about", Foreground = foreground, ImagePath = "/Assets/Images/info.png", Name = about });
            msettings.Entries.Add(new MenuEntry { Key = "sincronisation", Foreground = foreground, ImagePath = "/Assets/Images/reload.png", Name = sincronisation });
            msettings.Entries.Add(new MenuEntry { Key = "clearcache", Foreground = foreground, ImagePath = "/Assets/Images/sincronisation.png", Name = cache });


            // The "version" entry is added only when the session holds a non-blank version string,
            // and its yellow text sets it apart from the white entries.
            if (!String.IsNullOrWhiteSpace(StaticSession.Version))
            { 
              msettings.Entries.Add(new MenuEntry { Key = "version", Foreground = "#ffff00", ImagePath = "/Assets/Images/reload.png", Name = newversion });
            }

            // Shop entries use the same literal text as both key and label, so these labels are
            // not localised.
            mshops.Entries.Add(new MenuEntry { Key = "lit.ge", Foreground = foreground, Name = "lit.ge" });
            mshops.Entries.Add(new MenuEntry { Key = "ebook.ge", Foreground = foreground, Name = "ebook.ge" });

            var books = (string)Application.Current.FindResource("Books");
            var periodicals = (string)Application.Current.FindResource("Periodicals");
            var authors = (string)Application.Current.FindResource("Authors");
            var last = (string)Application.Current.FindResource("Last");
            
            mlibrary.Entries.Add(new MenuEntry { Key = "books", Foreground = foreground, ImagePath = "/Assets/Images/books.png", Name = books });
            mlibrary.Entries.Add(new MenuEntry { Key = "periodicals", Foreground = foreground, ImagePath = "/Assets/Images/periodicals.png", Name = periodicals});
            mlibrary.Entries.Add(new MenuEntry { Key = "authors", Foreground = foreground, ImagePath = "/Assets/Images/authors.png", Name = authors });

            // Folder keys are prefixed so they cannot clash with the fixed keys: a folder with Id
            // 7 gets the key "folder-7". Its label is the folder's own name, not a resource
            // string.
            foreach (var f in FolderList.GetFolders())
            {
                mfolders.Entries.Add(new MenuEntry { Key = "folder-"+f.Id, Foreground = foreground, Name = f.Name });
            }

            // The insertion order here is the display order, and it matches the numeric Key given
            // to each group.
            this.Groups.Add(mprofile);
            this.Groups.Add(mlang);
            this.Groups.Add(msettings);
            this.Groups.Add(mshops);
            this.Groups.Add(mlibrary);
            this.Groups.Add(mfolders);
        }
    }
}
