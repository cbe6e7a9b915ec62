/*
 * Code-behind for the login screen, tying the login view model, the messenger and the Ninject
 * kernel together. A button click or a DoLogin message copies the typed name and password into the
 * view model and runs its login command. A LoginNotification message then either warns the user or
 * opens the local store, makes sure a private key is saved, and loads the catalog view. The
 * password is copied into the PasswordBox in code whenever the view model changes it, because
 * PasswordBox.Password cannot be bound. Changing the language swaps the matching imported resource
 * dictionary and sets the thread and window cultures.
 */
namespace SolbeVia.IotaReader.Desktop.Views
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using Common;

    using System.Reflection;

    using GalaSoft.MvvmLight.Messaging;
    using Ninject;

    using ViewModels;
    using IKernel = Ninject.IKernel;

    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// PropertyChanged events for every other property name are ignored by the handler set up
        /// in the constructor.
        /// </summary>
        private const string PASSWORD_PROPERTY = "Password";

        private const string UPDATE_URL = "http://updates.example/windows/iota.exe";

        private readonly IMessenger _messenger;

        private readonly IKernel _kernel;

        private string _username;

        private string _folder;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginView"/> class.
        /// </summary>
        /// <param name="messenger">
        /// The messenger service.
        /// </param>
        /// <param name="config">
        /// The configuration provider.
        /// </param>
        public LoginView(IMessenger messenger, IKernel kernel, IConfigProvider config)
        {
            this._messenger = messenger;
            this._kernel = kernel;
            this._config = config;

            this.InitializeComponent();
            // All three registrations are keyed to this instance, so Signout removes them
            // together.
            this._messenger.Register<GenericMessage<LoginNotification>>(this, this.LoginNotification);
            this._messenger.Register<GenericMessage<DoLogin>>(this, this.DoLogin);
            this._messenger.Register<GenericMessage<Signout>>(this, this.Signout);

            // This seeds the box with a password the view model already holds when the view is
            // built.
            if (!string.IsNullOrWhiteSpace(this.ViewModel.Password))
            {
                this.txtPassword.Password = this.ViewModel.Password;
            }

            this.ViewModel.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName != LoginView.PASSWORD_PROPERTY)
                {
                    return;
                }

                this.txtPassword.Password = this.ViewModel.Password;
            };

            // When the view model raises LanguageEvent, the combo selection follows it. That can
            // in turn raise SelectionChanged.
            this.ViewModel.LanguageEvent += l =>
            {
                this.ChangeLanguage(l);
            };
        }

        private void ChangeLanguage(Languages lang)
        {
            // The language's Number is used as a position in Items, so Number 1 selects the second
            // entry. A Number outside Items throws.
            this.LanguageComboBox.SelectedItem = this.LanguageComboBox.Items[lang.Number];
        }

        private void Signout(GenericMessage<Signout> message)
        {
            // Unregistering without a message type stops all three subscriptions, so later login
            // messages no longer reach this instance.
            this._messenger.Unregister(this);
        }

        private void DoLogin(GenericMessage<DoLogin> message)
        { 
            // Logging in through the messenger takes the same path as a click and reads the
            // current text and password boxes.
            this.LoginButton_Click(this, new RoutedEventArgs());
        }

        private void LoginNotification(GenericMessage<LoginNotification> message)
        {
            // Invoke returns the Task produced by the async lambda, so the continuation below
            // watches the whole login sequence, awaited steps included.
            Application.Current.Dispatcher.Invoke(async () =>
            {
                // A failed login shows the localized warning and leaves the user on this screen.
                if (!message.Content.Success)
                {
                    string messageboxTitle = (string)Application.Current.FindResource("InvalidLoginMessageTitle");

                    MessageBox.Show((string)Application.Current.FindResource("InvalidLoginMessage"), messageboxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Single throws unless the kernel holds exactly one module whose runtime type is
                // BaseContractModule. Subclasses do not match, because the types are compared
                // exactly.
                var module = this._kernel.GetModules().Single(m => m.GetType() == typeof(BaseContractModule)) as BaseContractModule;

                // The returned username carries two parts split by '~'. For example "ann~ann.db"
                // gives the name "ann" and the file "ann.db". Without a '~', index 1 throws, and
                // the faulted continuation shows the error.
                string[] userdata = message.Content.Username.Split('~');
                string dbfilename = userdata[1];

                // If the returned name differs from the text box, nothing further happens and the
                // login screen stays.
                if (this.txtUsername.Text == userdata[0])
                {
                    // The database file name is set on the module before an IRepository is
                    // requested from the kernel.
                    module.DbFileName = dbfilename;

                    IRepository repo= this._kernel.Get<IRepository>();

                    byte[] key = await repo.GetPrivateKeyAsync();
                    // A null key means the repository has none stored, so the key is requested
                    // from the backend with the current session.
                    if (key == null)
                    {
                        var session = this._kernel.Get<IBackendSessionManager>();
                        key = await this._kernel.Get<IBackendProxy>().GetPrivateKeyAsync(session.Session);
                        // A missing or empty key from the backend ends the login: the user sees a
                        // warning and a fresh LoginView is loaded from the kernel.
                        if ((key == null) || (key.Length == 0))
                        {
                            string messageboxTitle = (string)Application.Current.FindResource("InvalidPrivateKeyMessageTitle");

                            MessageBox.Show((string)Application.Current.FindResource("InvalidPrivateKeyMessage"), messageboxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

                            App.LoadContent(this._kernel.Get<LoginView>());
                            return;
                        }
                        // The fetched key is stored locally, so the next login finds it in the
                        // repository.
                        await repo.WritePrivateKeyAsync(key);
                    }

                    this._kernel.Get<BookView>();
                    AllString.Name = (string)Application.Current.FindResource("AllString");

                    // Only a matching name with a usable key reaches the catalog view.
                    App.LoadContent(this._kernel.Get<CatalogView>());
                }
            }).ContinueWith(task => Application.Current.Dispatcher.Invoke(() =>
                // Any failure ends in the task that the async lambda returns, so it is shown here.
                MessageBox.Show(task.Exception.GetBaseException().Message, (string)Application.Current.FindResource("InvalidLoginMessageTitle"), MessageBoxButton.OK, MessageBoxImage.Warning)),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public ComboBox LComboBox
        {
            get { return this.LanguageComboBox; }
        }

        /// <summary>
        /// This is null whenever DataContext is not a LoginViewModel, and the callers in this class
        /// use it without a check.
        /// </summary>
        public LoginViewModel ViewModel
        {
            get { return DataContext as LoginViewModel; }
        }

        private IConfigProvider _config;

        /// <summary>
        /// Occures when login button is clicked.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// Information about event.
        /// </param>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Both values are copied before CanExecute, so the command checks the current input.
            this.ViewModel.Username = this.txtUsername.Text;

            this.ViewModel.Password = this.txtPassword.Password;

            // If the command refuses, the click does nothing and no message is shown.
            if (!this.ViewModel.LoginCommand.CanExecute(null))
            {
                return;
            }

            this.ViewModel.LoginCommand.Execute(null);
        }

        private void LanguageComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            var combo = sender as ComboBox;
            List<Languages> languages = this.ViewModel.LoadResources();

            var sessionManager = this._kernel.Get<IBackendSessionManager>();

            if (combo != null)
            {
                combo.ItemsSource = languages;
                // PreviousLanguage starts as the first listed language. The swap handler removes
                // that language's dictionary first.
                this.ViewModel.PreviousLanguage = this.ViewModel.LanguageList.FirstOrDefault();

                // A language kept by the session manager is reselected by using its Number as the
                // combo index.
                if (sessionManager.SelectedLanguage != null)
                {
                    this.ViewModel.SelectedLanguage = sessionManager.SelectedLanguage;
                    combo.SelectedIndex = this.ViewModel.SelectedLanguage.Number;
                }
                else
                {
                    // The handler is detached while the default language is set. Removing a
                    // handler that is not attached does nothing, and it is attached again after
                    // the branch.
                    combo.SelectionChanged -= this.LanguageComboBox_SelectionChanged;
                    this.ViewModel.SelectedLanguage = this.ViewModel.LanguageList.FirstOrDefault();
                }
                combo.SelectionChanged += this.LanguageComboBox_SelectionChanged;
            }
        }

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, and then there is nothing to
            // apply.
            if (this.LanguageComboBox.SelectedIndex < 0)
            {
                return;
            }

            // Culture metadata is compared to the language Code with case-sensitive string
            // equality, so Code "fr" matches only the metadata value "fr".
            var selectedResourceDictionary = ViewModels.BaseModel.Instance.ImportCatalog.ResourceDictionaryList
                .Where(d => d.Metadata.ContainsKey("Culture") && d.Metadata["Culture"].ToString().Equals(this.ViewModel.SelectedLanguage.Code)).FirstOrDefault();

            // If either language has no imported dictionary, nothing changes and PreviousLanguage
            // keeps its old value.
            if (selectedResourceDictionary == null) return;

            var previousResourceDictionary = ViewModels.BaseModel.Instance.ImportCatalog.ResourceDictionaryList
                .Where(d => d.Metadata.ContainsKey("Culture") && d.Metadata["Culture"].ToString().Equals(this.ViewModel.PreviousLanguage.Code)).FirstOrDefault();

            if (previousResourceDictionary == null) return;

            // The entries are compared by reference. A Lazy always returns the same instance, so
            // removing the previous entry's Value removes the dictionary that was merged from it
            // earlier.
            if (previousResourceDictionary == selectedResourceDictionary) return;

            //clear previous resource dictionary
            Application.Current.Resources.MergedDictionaries.Remove(previousResourceDictionary.Value);

            //add new resource dictionary
            Application.Current.Resources.MergedDictionaries.Add(selectedResourceDictionary.Value);
            // An unknown Code makes CultureInfo throw before PreviousLanguage is updated.
            var culture = new CultureInfo(this.ViewModel.SelectedLanguage.Code);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // The window's Language is rebuilt from the new current culture, so WPF bindings
            // inside it format with that language.
            Application.Current.MainWindow.Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);

            //save previous language
            this.ViewModel.PreviousLanguage = this.ViewModel.SelectedLanguage;
        }

    }
}
