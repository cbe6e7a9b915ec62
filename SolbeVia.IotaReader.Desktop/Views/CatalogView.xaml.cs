/*
 * Code-behind for the catalog screen. It shows the library in one of three presenters:
 * ProductsView as a grid, ListViewView as a list, or AuthorsView. Each category handler runs the
 * view model's FilterCommand and then binds only the chosen presenter to LibraryItems. Side-menu
 * TextBlocks are routed by their Tag to the same button handlers by raising Click on those
 * buttons, so menu and buttons share one path. Language changes swap merged resource dictionaries
 * and the thread culture, and an update check started from the constructor can download and launch
 * an installer. Sign-out, update and cache-clear all go through Signout_OnClick, which rebuilds
 * the Ninject kernel and the "Locator" resource.
 */
using GalaSoft.MvvmLight.Messaging;
using Ninject;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;
using SolbeVia.IotaReader.Common;
using SolbeVia.IotaReader.Desktop.Store;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using WebClient = System.Net.WebClient;

namespace SolbeVia.IotaReader.Desktop.Views
{
    /// <summary>
    /// CatalogView.xaml შიდა ლოგიკა
    /// </summary>
    public partial class CatalogView
    {
        /// <summary>
        /// Used to receive LibraryItemChanged and Signout messages and to broadcast Signout and
        /// LanguageChanged messages.
        /// </summary>
        private readonly GalaSoft.MvvmLight.Messaging.IMessenger _messenger;
        /// <summary>
        /// Besides the button, this runs when Completed and ClearCache_OnClick raise Click on
        /// SignOutButton. The Signout message sent here reaches this view's own Signout handler,
        /// which unregisters it, and then a fresh kernel and locator replace the old ones.
        /// </summary>
        private async void Signout_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel.SignOutCommand.Execute(null);
            var msg = new GenericMessage<Signout>(new Signout());
            _messenger.Send(msg);

            var locator = new ViewModelLocator();
            // _kernel is replaced, so any later lookup through this view, including LoginView
            // below, resolves from the new kernel.
            _kernel = new StandardKernel(new BaseContractModule());
            locator.Init(new DesktopKernel(_kernel));
            // ResourceDictionary.Add throws when the key already exists, so the old locator has to
            // be removed first.
            Application.Current.Resources.Remove("Locator");
            Application.Current.Resources.Add("Locator", locator);
            App.LoadContent(_kernel.Get<LoginView>());
        }

        private readonly SolbeVia.IotaReader.Common.IConfigProvider _config;
        private readonly SolbeVia.IotaReader.Common.IBackendProxy _backendProxy;
        private readonly SolbeVia.IotaReader.Common.IBackendSessionManager _sessionManager;
        private readonly SolbeVia.IotaReader.Common.IThreadDispatcher _dispatcher;
        /// <summary>
        /// Set to true only in ClearCache_OnClick, right before the restart, and never reset in
        /// this class.
        /// </summary>
        public static bool ClearCache { get; set; }

        /// <summary>
        /// Null when DataContext is not a CatalogViewModel, and the handlers below dereference it
        /// without a check.
        /// </summary>
        private CatalogViewModel ViewModel { get { return DataContext as CatalogViewModel; } }

        public CatalogView(GalaSoft.MvvmLight.Messaging.IMessenger messenger, Ninject.IKernel kernel)
        {
            _messenger = messenger;
            _kernel = kernel;
            // Registrations are keyed on this instance, so Signout can drop both with one
            // Unregister(this) call.
            _messenger.Register<GenericMessage<LibraryItemChanged>>(this, LibraryItemChanged);
            _messenger.Register<GenericMessage<Signout>>(this, Signout);
            InitializeComponent();
            // DoUpdateCheck is async void, so this catch only sees exceptions raised before its
            // first await. Failures after that are handled by the method's own catch.
            try
            {
                DoUpdateCheck();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Adds the folder only if FolderList does not already hold it, so repeated calls leave a
        /// single entry.
        /// </summary>
        private void RecordFolder(Folder folder)
        {
            if (!FolderList.HasFolder(folder))
                FolderList.Record(folder);
        }

        private static MenuData menuData;
        /// <summary>
        /// Not readonly, because Signout_OnClick swaps in a new kernel.
        /// </summary>
        private Ninject.IKernel _kernel;

        /// <summary>
        /// Rebuilds the side menu from scratch: the "all" folder first, then every view model
        /// folder, then freshly loaded menu groups. Only after that is the menu toggle enabled. The
        /// only callers are LanguageComboBox_Loaded and SyncButton_Click.
        /// </summary>
        private void Load()
        {
            FolderList.ClearList();
            FolderList.Record(ViewModel._folderAll);
            foreach (var item in ViewModel.GetFolders)
            {
                FolderList.Record(item);
            }
            var menu = new MenuData();
            menu.Load();
            GroupView.ItemsSource = menu.Groups;
            MenuToggle.IsEnabled = true;
        }

        /// <summary>
        /// Stops every registration of this instance, so a view left behind after sign-out no
        /// longer navigates on LibraryItemChanged.
        /// </summary>
        void Signout(GenericMessage<Signout> message)
        {
            _messenger.Unregister(this);
        }

        void LibraryItemChanged(GenericMessage<LibraryItemChanged> message)
        {
            // The BookView comes from the current kernel, which may be the one rebuilt at
            // sign-out.
            App.LoadContent(_kernel.Get<BookView>());
        }

        /// <summary>
        /// The category handlers share a pattern. They close the menu, unbind and collapse the
        /// other presenters, run FilterCommand, and bind the remaining presenter afterwards, so it
        /// receives LibraryItems after filtering.
        /// </summary>
        private void Books_OnClick(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            ListViewView.ItemsSource = null;
            ListViewView.Visibility = Visibility.Collapsed;
            ListViewScroll.Visibility = Visibility.Collapsed;
            AuthorsView.ItemsSource = null;
            AuthorsView.Visibility = Visibility.Collapsed;
            AuthorsViewScroll.Visibility = Visibility.Collapsed;
            ViewModel.FilterCommand.Execute(SortType.Books);
            ProductsView.ItemsSource = ViewModel.LibraryItems;
            ProductsView.Visibility = Visibility.Visible;
            _sortType = SortType.Books;
        }

        /// <summary>
        /// The layout depends on _listGridChecked. When true, which is the initial value, the
        /// filtered items go to the ProductsView grid. When false they go to ListViewView with its
        /// scroll host.
        /// </summary>
        private void Periodics_OnClick(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            AuthorsView.ItemsSource = null;
            AuthorsView.Visibility = Visibility.Collapsed;
            AuthorsViewScroll.Visibility = Visibility.Collapsed;
            if (_listGridChecked)
            {
                ListViewView.ItemsSource = null;
                ListViewView.Visibility = Visibility.Collapsed;
                ListViewScroll.Visibility = Visibility.Collapsed;
                ViewModel.FilterCommand.Execute(SortType.Periodics);
                ProductsView.ItemsSource = ViewModel.LibraryItems;
                ProductsView.Visibility = Visibility.Visible;
            }
            else
            {
                ProductsView.ItemsSource = null;
                ProductsView.Visibility = Visibility.Collapsed;
                ViewModel.FilterCommand.Execute(SortType.Periodics);
                ListViewView.ItemsSource = ViewModel.LibraryItems;
                ListViewView.Visibility = Visibility.Visible;
                ListViewScroll.Visibility = Visibility.Visible;
            }
            _sortType = SortType.Periodics;
        }

        /// <summary>
        /// Filters by Books into the list presenter but leaves _sortType untouched. It is reached
        /// mainly through ListGridToggle_OnUnchecked.
        /// </summary>
        private void List_OnClick(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            AuthorsView.ItemsSource = null;
            AuthorsView.Visibility = Visibility.Collapsed;
            AuthorsViewScroll.Visibility = Visibility.Collapsed;
            ProductsView.ItemsSource = null;
            ProductsView.Visibility = Visibility.Collapsed;
            ViewModel.FilterCommand.Execute(SortType.Books);
            ListViewView.ItemsSource = ViewModel.LibraryItems;
            ListViewView.Visibility = Visibility.Visible;
            ListViewScroll.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// AuthorsView and its scroll host are the only presenters left visible.
        /// </summary>
        private void Authors_OnClick(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            ListViewView.ItemsSource = null;
            ListViewView.Visibility = Visibility.Collapsed;
            ListViewScroll.Visibility = Visibility.Collapsed;
            ProductsView.ItemsSource = null;
            ProductsView.Visibility = Visibility.Collapsed;
            ViewModel.FilterCommand.Execute(SortType.Authors);
            AuthorsView.ItemsSource = ViewModel.LibraryItems;
            AuthorsView.Visibility = Visibility.Visible;
            AuthorsViewScroll.Visibility = Visibility.Visible;
            _sortType = SortType.Authors;
        }

        /// <summary>
        /// Always uses the ProductsView grid, whatever the list/grid toggle says.
        /// </summary>
        private void Last_OnClick(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            AuthorsView.ItemsSource = null;
            AuthorsView.Visibility = Visibility.Collapsed;
            AuthorsViewScroll.Visibility = Visibility.Collapsed;
            ListViewView.ItemsSource = null;
            ListViewView.Visibility = Visibility.Collapsed;
            ListViewScroll.Visibility = Visibility.Collapsed;
            ViewModel.FilterCommand.Execute(SortType.Last);
            ProductsView.ItemsSource = ViewModel.LibraryItems;
            ProductsView.Visibility = Visibility.Visible;
            _sortType = SortType.Last;
        }

        /// <summary>
        /// An empty box reapplies the view model's current SortType filter, undoing the search. Any
        /// other text runs SearchCommand with a null parameter.
        /// </summary>
        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtSearch.Text == "")
            {
                ViewModel.FilterCommand.Execute(ViewModel.SortType);
            }
            else
            {
                ViewModel.SearchCommand.Execute(null);

            }
        }

        /// <summary>
        /// The messenger is resolved from the kernel rather than taken from _messenger. Load runs
        /// right after the send returns, rebuilding folders and menu groups.
        /// </summary>
        private void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            var messenger = _kernel.Get<GalaSoft.MvvmLight.Messaging.IMessenger>();
            var msg = new GenericMessage<SyncProducts>(new SyncProducts());
            messenger.Send(msg);
            Load();
        }

        /// <summary>
        /// Each external-link handler closes the menu and passes its address to Process.Start,
        /// which opens it with the shell's default handler.
        /// </summary>
        private void lit_ge_Click(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            Process.Start("http://www.books.example");
        }

        private void iotareader_com_Click(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            Process.Start("http://www.reader.example");
        }

        private void ebook_ge_Click(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            Process.Start("http://www.ebookstore.example");
        }

        /// <summary>
        /// Marks the view model busy and points _folder at an IotaReader folder under the roaming
        /// ApplicationData path. It then starts an asynchronous download of the installer to
        /// setup.exe there, and Completed takes over when the download ends.
        /// </summary>
        private void VersionButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsBusy = true;
            _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IotaReader");
            MenuToggle.IsChecked = false;
            var webClient = new WebClient();
            webClient.DownloadFileCompleted += Completed;
            webClient.DownloadFileAsync(new Uri("https://books.example/windows/iota.exe"), _folder + "\\setup.exe");
        }

        /// <summary>
        /// Runs when the download finishes. On error it clears the busy flag, shows the message and
        /// leaves the app running. On success it starts the downloaded setup, simulates a sign-out
        /// click and shuts the application down, in that order.
        /// </summary>
        void Completed(object obj, AsyncCompletedEventArgs args)
        {
            ViewModel.IsBusy = false;
            if (args.Error != null)
            {
                MessageBox.Show(args.Error.Message);
                return;
            }
            Process.Start(_folder + "\\setup.exe");
            SignOutButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Opens the About overlay and closes the menu.
        /// </summary>
        private void Button_About_Click(object sender, RoutedEventArgs e)
        {
            MenuToggle.IsChecked = false;
            AboutModal.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Any left-button release on the overlay hides it again.
        /// </summary>
        private void AboutModal_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            AboutModal.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the link through the shell. Setting Handled stops WPF from also trying to navigate
        /// to it.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {

            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Stores the whole server string, including anything after the ';', not just the parsed
        /// number.
        /// </summary>
        public static void ChangeVersion(string ver)
        {
            StaticSession.Version = ver;
        }

        /// <summary>
        /// Asks for confirmation with texts from the localized resources. On OK it sets ClearCache,
        /// signs out, asks Windows Forms to start a new instance and then shuts this one down. Any
        /// exception in that sequence is caught and dropped, leaving the app running.
        /// </summary>
        private void ClearCache_OnClick(object sender, RoutedEventArgs e)
        {
            var caption = (string)Application.Current.FindResource("SureClearCacheMessageTitle");
            var messageBoxText = (string)Application.Current.FindResource("SureClearCacheMessage");
            if (CustomMessageBox.Show(Application.Current.MainWindow, messageBoxText, caption, MessageBoxButton.OKCancel, MessageBoxImage.None)
                    == MessageBoxResult.OK)
            {
                try
                {
                    ClearCache = true;
                    SignOutButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    System.Windows.Forms.Application.Restart();
                    Application.Current.Shutdown();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Selected bubbles, so marking it handled keeps parent TreeViewItems from toggling as
        /// well. Deselecting afterwards lets a second click on the same item raise Selected again
        /// and collapse it.
        /// </summary>
        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = e.OriginalSource as TreeViewItem;

            if (item != null)
            {
                item.IsExpanded = !item.IsExpanded;
                e.Handled = true;
                item.Focus();
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Walks up the visual tree until it finds an element whose exact runtime type is T, so
        /// subclasses of T are skipped. It returns null if the root is reached without a match, and
        /// callers cast the result themselves.
        /// </summary>
        private static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
        {
            while (source != null && source.GetType() != typeof(T))
                source = VisualTreeHelper.GetParent(source);

            return source;
        }

        private void Treeview_Selected(object sender, RoutedEventArgs e)
        {
            // OriginalSource is often a child element inside the item, so the search climbs to the
            // enclosing TreeViewItem.
            TreeViewItem tvItem = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;

            if (tvItem != null)
            {
                tvItem.IsExpanded = !tvItem.IsExpanded;
            }
        }

        /// <summary>
        /// Dispatches a side-menu click by the TextBlock's Tag. Most tags just raise Click on the
        /// matching button, so behaviour lives in one handler per action.
        /// </summary>
        private async void Click_TextBlock(object sender, MouseButtonEventArgs e)
        {
            MenuToggle.IsChecked = false;
            var session = _kernel.Get<IBackendSessionManager>();
            var repository = _kernel.Get<Common.IRepository>();

            var menu = sender as TextBlock;
            // Any tag containing "folder-" selects a folder. For "folder-12", Split('-') gives
            // ["folder", "12"], so id is 12 and FolderList.GetFolder(12) becomes SelectedFolder.
            if (menu.Tag.ToString().Contains("folder-"))
            {
                int id = Convert.ToInt32(menu.Tag.ToString().Split('-')[1]);
                Folder folder = FolderList.GetFolder(id);
                ViewModel.SelectedFolder = folder;
            }
            else
            {
                switch (menu.Tag.ToString())
                {
                    case "books":
                        RadioButton_Books.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    case "periodicals":
                        RadioButton_Periodics.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    case "authors":
                        RadioButton_Authors.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    case "last":
                        RadioButton_Last.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    // Each language case sends LanguageChanged and selects the combo item whose
                    // index equals the language Number (0, 1 or 2). It then rebuilds the menu
                    // groups and stores the language in the session, so LanguageComboBox_Loaded
                    // can restore it later.
                    case "english":
                        {
                            var msg = new GenericMessage<LanguageChanged>(new LanguageChanged(new Languages { Code = "en-US", Name = "English", Number = 0 }));
                            _messenger.Send(msg);
                            // Setting SelectedItem raises SelectionChanged, which swaps resource
                            // dictionaries once LanguageComboBox_Loaded has attached its handler.
                            LanguageComboBox.SelectedItem = LanguageComboBox.Items[0];
                            var menu1 = new MenuData();
                            menu1.Load();
                            GroupView.ItemsSource = menu1.Groups;
                            session.SelectedLanguage = new Languages { Code = "en-US", Name = "English", Number = 0 };
                        }
                        break;
                    case "georgian":
                        {
                            var msg = new GenericMessage<LanguageChanged>(new LanguageChanged(new Languages { Code = "ka-GE", Name = "ქართული", Number = 1 }));
                            _messenger.Send(msg);
                            LanguageComboBox.SelectedItem = LanguageComboBox.Items[1];
                            var menu1 = new MenuData();
                            menu1.Load();
                            GroupView.ItemsSource = menu1.Groups;
                            session.SelectedLanguage = new Languages { Code = "ka-GE", Name = "ქართული", Number = 1 };
                        }
                        break;
                    case "russian":
                        {
                            var msg = new GenericMessage<LanguageChanged>(new LanguageChanged(new Languages { Code = "ru-RU", Name = "Русский", Number = 2 }));
                            _messenger.Send(msg);
                            LanguageComboBox.SelectedItem = LanguageComboBox.Items[2];
                            var menu1 = new MenuData();
                            menu1.Load();
                            GroupView.ItemsSource = menu1.Groups;
                            session.SelectedLanguage = new Languages { Code = "ru-RU", Name = "Русский", Number = 2 };
                        }
                        break;
                    case "about":
                        Button_About.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    // Both "reload" and "clearcache" raise Click on Button_Cache. "sincronisation"
                    // is the tag that raises Button_Reload.
                    case "reload":
                        Button_Cache.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    case "sincronisation":
                        Button_Reload.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    case "clearcache":
                        Button_Cache.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    case "lit.ge":
                        lit_ge.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    case "iotareader.com":
                        iotareader_com.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    case "ebook.ge":
                        ebook_ge.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                    case "version":
                        VersionButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        break;
                }

            }
        }

        /// <summary>
        /// Switching to grid mode replays the Books handler, then records the mode that
        /// Periodics_OnClick reads.
        /// </summary>
        private void ListGridToggle_OnChecked(object sender, RoutedEventArgs e)
        {
            RadioButton_Books.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            _listGridChecked = true;
        }

        /// <summary>
        /// Switching to list mode replays List_OnClick, which filters to Books in ListViewView,
        /// then records list mode.
        /// </summary>
        private void ListGridToggle_OnUnchecked(object sender, RoutedEventArgs e)
        {
            RadioButton_List.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            _listGridChecked = false;
        }

        /// <summary>
        /// Fills the combo with the view model's languages and defaults PreviousLanguage to the
        /// first one. If the session already holds a language, that language is restored as both
        /// selected and previous. Load runs at the end of every Loaded event.
        /// </summary>
        private void LanguageComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            var languages = ViewModel.LoadResources();
            var sessionManager = _kernel.Get<IBackendSessionManager>();
            if (comboBox != null)
            {
                comboBox.ItemsSource = languages;
                ViewModel.PreviousLanguage = ViewModel.LanguageList.FirstOrDefault();
                if (sessionManager.SelectedLanguage != null)
                {
                    this.ViewModel.SelectedLanguage = sessionManager.SelectedLanguage;
                    ViewModel.PreviousLanguage = sessionManager.SelectedLanguage;
                    // Number is used directly as the combo index. For example, ka-GE has Number 1
                    // and selects the second item, so this relies on LoadResources returning
                    // languages in that order.
                    comboBox.SelectedIndex = ViewModel.SelectedLanguage.Number;
                }
                else
                {
                    // The handler is detached first so that the += below does not leave it
                    // attached twice on this path.
                    comboBox.SelectionChanged -= LanguageComboBox_SelectionChanged;
                    this.ViewModel.SelectedLanguage = ViewModel.LanguageList.FirstOrDefault();
                }
                comboBox.SelectionChanged += LanguageComboBox_SelectionChanged;
                
            }
            Load();
        }

        /// <summary>
        /// Swaps the app's localized resources from PreviousLanguage to ViewModel.SelectedLanguage,
        /// matching dictionaries by their "Culture" metadata. The swap happens only when both
        /// dictionaries exist and differ. For example, going from en-US to ru-RU removes the en-US
        /// dictionary, adds ru-RU and sets the thread culture to ru-RU.
        /// </summary>
        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, for example after ItemsSource has been
            // replaced.
            if (LanguageComboBox.SelectedIndex >= 0)
            {
                var dict =
                    ViewModels.BaseModel.Instance.ImportCatalog.ResourceDictionaryList
                        .Where(d => d.Metadata.ContainsKey("Culture") && d.Metadata["Culture"].ToString().Equals(ViewModel.SelectedLanguage.Code))
                        .FirstOrDefault();
                if (dict != null)
                {
                    var previousDict =
                        ViewModels.BaseModel.Instance.ImportCatalog.ResourceDictionaryList
                            .Where(
                                d =>
                                    d.Metadata.ContainsKey("Culture") &&
                                    d.Metadata["Culture"].ToString().Equals(ViewModel.PreviousLanguage.Code))
                            .FirstOrDefault();
                    // When the previous dictionary is missing or equal to the new one, nothing
                    // changes and PreviousLanguage keeps its old value.
                    if (previousDict != null && previousDict != dict)
                    {
                        Application.Current.Resources.MergedDictionaries.Remove(previousDict.Value);
                        Application.Current.Resources.MergedDictionaries.Add(dict.Value);

                        var ci = new System.Globalization.CultureInfo(ViewModel.SelectedLanguage.Code);
                        System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                        System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
                        // The window's Language sets the culture WPF uses for formatting in
                        // bindings, so it follows the thread culture set just above.
                        Application.Current.MainWindow.Language = XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);

                        // Recorded only after a successful swap, so the next change removes the
                        // dictionary that is actually merged.
                        ViewModel.PreviousLanguage = ViewModel.SelectedLanguage;
                    }
                }
            }
        }

        // version check
        public delegate void SetVersion(string value);
        /// <summary>
        /// True means grid mode, using ProductsView. It is written by the list/grid toggle handlers
        /// and read by Periodics_OnClick.
        /// </summary>
        bool _listGridChecked = true;
        /// <summary>
        /// Written by DoUpdateCheck and VersionButton_Click, and read by Completed to find
        /// setup.exe.
        /// </summary>
        private string _folder;
        /// <summary>
        /// The last category chosen through the Books, Periodics, Authors or Last handlers.
        /// </summary>
        private SortType _sortType;

        /// <summary>
        /// Asks the backend for the latest version and acts only on a string containing ';'. For
        /// "12;x" the part before the first ';' gives 12, and if that exceeds App.CURRENT_VERSION
        /// the full string is stored and the user is asked. A Yes answer raises VersionButton's
        /// Click, which downloads the installer. A non-numeric prefix makes Convert.ToInt32 throw,
        /// and the catch below skips the check silently.
        /// </summary>
        private async void DoUpdateCheck()
        {
            _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IotaReader");
            try
            {
                var server = _kernel.Get<IBackendProxy>();
                var sessionManager = _kernel.Get<IBackendSessionManager>();
                // Network or backend failures surface here and are swallowed by the catch below,
                // so startup continues without an update prompt.
                string serverVersionString = await server.GetLatestVersionNumber(sessionManager.Session);
                if (serverVersionString.Contains(";"))
                {
                    int serverVersion = Convert.ToInt32(serverVersionString.Split(';')[0]);
                    if ((serverVersion > -1 && serverVersion > App.CURRENT_VERSION))
                    {
                        ChangeVersion(serverVersionString);
                        var caption = (string)Application.Current.FindResource("newVersionMessageTitle");
                        if (MessageBox.Show(
                            (string)Application.Current.FindResource("newVersionMessage"),
                            caption,
                            MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                        {
                            VersionButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
