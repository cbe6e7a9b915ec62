/*
 * Backs a login screen: it holds the username, password, remember-me flag, busy flag and language
 * choice as bindable properties, and signs in through the backend session manager. The constructor
 * restores a saved username, decrypted password and language from configuration, so a returning
 * user starts with the fields filled in and remember-me on. Login hands the fields to the session
 * manager, awaits a session refresh, reports the result through the messenger as a
 * LoginNotification, starts the session and then saves or clears the stored credentials. Language
 * changes arrive as messenger messages and are written back to configuration.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Security.Cryptography;
using System.Text;

namespace SolbeVia.IotaReader.Common
{
    public class LoginViewModel : MVVMObject
    {
        private readonly IMessenger _messenger;
        private readonly IBackendSessionManager _sessionManager;
        private readonly IConfigProvider _config;
        private readonly ICryptoProvider _crypto;
        private readonly IDeviceInfoProvider _deviceInfo;
        private readonly IKernel _kernel;
        private readonly IThreadDispatcher _dispatcher;

        public string _username;
        private string _password;
        private bool _rememberMe;
        private bool _isBusy;
        public string _userid;

        private List<Languages> _languageList;
        private Languages _selectedLanguage;
        private Languages _previousLanguage;

        public delegate void LanguageEventAction(Languages lang);
        public LoginViewModel.LanguageEventAction LanguageEvent { get; set; }

        public string Username
        {
            get { return _username; }
            set
            {
                _username = value; RaisePropertyChanged(() => Username);
            }
        }

        public string UserId
        {
            get { return _userid; }
            set
            {
                _userid = value; RaisePropertyChanged(() => UserId);
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value; RaisePropertyChanged(() => Password);
            }
        }

        public bool RememberMe
        {
            get { return _rememberMe; }
            set
            {
                _rememberMe = value; RaisePropertyChanged(() => RememberMe);
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value; RaisePropertyChanged(() => IsBusy);
            }
        }

        public RelayCommand LoginCommand { get; set; }

        public LoginViewModel(IMessenger messenger, IBackendSessionManager sessionManager, IConfigProvider config, ICryptoProvider crypto, IDeviceInfoProvider deviceInfo, IKernel kernel, IThreadDispatcher dispatcher)
        {
            _messenger = messenger;
            _sessionManager = sessionManager;
            _config = config;
            _crypto = crypto;
            _deviceInfo = deviceInfo;
            _kernel = kernel;
            _dispatcher = dispatcher;

            // The predicate reads the properties each time it is queried, so the command can run
            // only while neither Username nor Password is null, empty or whitespace.
            LoginCommand = new RelayCommand(Login, () => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password));

            // After this, LanguageChanged runs for every GenericMessage<LanguageChanged> sent
            // through this messenger while the instance stays registered.
            _messenger.Register<GenericMessage<LanguageChanged>>(this, LanguageChanged);

            SelectedLanguage = _config.SelectedLanguage;
            // Selected and previous language start out equal, and LanguageChanged keeps them equal
            // in the same way.
            PreviousLanguage = SelectedLanguage;

            // With no saved username nothing else is restored: Password stays null and RememberMe
            // stays false, so LoginCommand cannot run until the user types both fields.
            if (string.IsNullOrWhiteSpace(_config.Username))
                return;

            Username = _config.Username;

            // The password is kept with the Windows user's data protection; the UTF-8 bytes of
            // DeviceId followed by DeviceModel are its entropy. They must be built exactly as in
            // Login, or the stored password cannot be read back on this device.
            var password = ProtectedData.Unprotect(_config.Password, Encoding.UTF8.GetBytes(_deviceInfo.DeviceId() + _deviceInfo.DeviceModel()), DataProtectionScope.CurrentUser);
            Password = Encoding.UTF8.GetString(password, 0, password.Length);

            // Remember-me is switched on only after the stored credentials have been restored, so
            // the next Login keeps storing them unless the user unticks it.
            RememberMe = true;
        }

        /// <summary>
        /// Both selected and previous language take the message's value, LanguageEvent subscribers
        /// get the new language, and only then is the choice persisted; an exception while saving
        /// is caught here, so the in-memory selection keeps the new language even if it was not
        /// stored.
        /// </summary>
        private void LanguageChanged(GenericMessage<LanguageChanged> message)
        {
            SelectedLanguage = message.Content.Languages;
            PreviousLanguage = SelectedLanguage;
            LanguageEvent(SelectedLanguage);

            try
            {
                _config.SelectedLanguage = SelectedLanguage;
                _config.Save();
            }
            catch (Exception)
            {
            }
        }


        public List<Languages> LanguageList
        {
            get { return _languageList; }
            set
            {
                _languageList = value;
                RaisePropertyChanged("LanguageList");
            }
        }

        public Languages SelectedLanguage
        {
            get
            {
                return _selectedLanguage;
            }
            set
            {
                _selectedLanguage = value;
                RaisePropertyChanged("SelectedLanguage");
            }
        }

        public Languages PreviousLanguage
        {
            get
            {
                return _previousLanguage;
            }
            set
            {
                _previousLanguage = value;
                RaisePropertyChanged("PreviousLanguage");
            }
        }

        /// <summary>
        /// Each call replaces LanguageList with a new list of three entries whose Number runs 0, 1,
        /// 2 in list order; the change notification fires once, on the assignment, and the Add
        /// calls raise none.
        /// </summary>
        public List<Languages> LoadResources()
        {
            LanguageList = new List<Languages>();

            LanguageList.Add(new Languages() { Code = "en-US", Name = "English", Number = 0 });
            LanguageList.Add(new Languages() { Code = "ka-GE", Name = "ქართული", Number = 1 });
            LanguageList.Add(new Languages() { Code = "ru-RU", Name = "Русский", Number = 2 });

            return LanguageList;
        }

        /// <summary>
        /// IsBusy is set through the dispatcher so the bound property changes on the dispatcher's
        /// thread, and the finally block clears it whether the login succeeds, fails or throws.
        /// </summary>
        private async void Login()
        {
            _dispatcher.Invoke(() => { IsBusy = true; });

            try
            {
                _sessionManager.Username = Username;
                _sessionManager.Password = Password;
                _sessionManager.SelectedLanguage = SelectedLanguage;

                // The refresh uses the username, password and language assigned just above, so
                // those assignments must come first.
                await _sessionManager.RefreshSession();

                // A failure is sent when there is no session, or when the session has a username
                // but no token; a session with an empty token and an empty username passes this
                // check and continues.
                if (_sessionManager.Session == null ||
                    (string.IsNullOrWhiteSpace(_sessionManager.Session.Token) && !string.IsNullOrWhiteSpace(_sessionManager.Session.Username)))
                {
                    var loginNotification = new GenericMessage<LoginNotification>(new LoginNotification(Username, false));
                    _messenger.Send(loginNotification);
                    return;
                }

                // With a token, the stored UserId becomes the username, a tilde and the static
                // session's id, e.g. "user1" and "42" give "user1~42"; without one the earlier
                // stored value is kept.
                if (!string.IsNullOrWhiteSpace(_sessionManager.Session.Token))
                    _config.UserId = Username + "~" + StaticSession.UserId;

                // A success message carries the stored UserId, while failure messages carry the
                // typed Username.
                var loginMessage = new GenericMessage<LoginNotification>(new LoginNotification(_config.UserId, true));
                _messenger.Send(loginMessage);
                

                _sessionManager.Start();

                if (RememberMe)
                {
                    _config.Username = Username;
                    // This entropy must stay identical to the one in the constructor so the
                    // saved password can be read back at the next start.
                    _config.Password = ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), Encoding.UTF8.GetBytes(_deviceInfo.DeviceId() + _deviceInfo.DeviceModel()), DataProtectionScope.CurrentUser);
                    _config.SelectedLanguage = SelectedLanguage;
                }
                else
                {
                    // With remember-me off, the saved username, password and language are cleared,
                    // so the next start shows empty fields.
                    _config.Username = null;
                    _config.Password = null;

                    _config.SelectedLanguage = null;
                }

                _config.Save();
            }
            catch (Exception)
            {
                // Any exception from the refresh onward ends here, including one thrown after the
                // success message was already sent, and a failure notification with the typed
                // Username follows.
                _messenger.Send(new GenericMessage<LoginNotification>(new LoginNotification(Username, false)));
            }
            finally
            {
                _dispatcher.Invoke(() => { IsBusy = false; });
            }
        }
    }
}
