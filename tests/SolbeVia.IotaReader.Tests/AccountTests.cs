/*
 * Tests for the desktop login flow, run against a local book server from a class fixture and, in
 * one case, against a plain web server. Most login tests go through LoginViewModel: they set the
 * name and password, run LoginCommand, then wait for the LoginNotification sent on this instance's
 * Messenger and for IsBusy to turn false. The session, logout, version and key tests call
 * BackendSessionManager and the proxy directly. The stored login is wiped when each test instance
 * is built and again when it is disposed, so credentials saved by one test never reach the next.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Ninject;
using SolbeVia.IotaReader.Common;
using SolbeVia.IotaReader.Desktop;
using Xunit;

namespace SolbeVia.IotaReader.Tests
{
    public class AccountTests : IClassFixture<BookServerFixture>, IDisposable
    {
        private readonly BookServerFixture _server;
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own Messenger and
        /// hears only the notifications of the view models it created.
        /// </summary>
        private readonly Messenger _messenger = new Messenger();

        public AccountTests(BookServerFixture server)
        {
            _server = server;
            ForgetStoredLogin();
        }

        public void Dispose()
        {
            ForgetStoredLogin();
        }

        private static void ForgetStoredLogin()
        {
            // The values persist across DesktopConfigProvider instances (the tests read them back
            // through a new instance), so all four must be nulled and saved, not just left unset.
            var config = new DesktopConfigProvider { Username = null, Password = null, UserId = null, SelectedLanguage = null };
            config.Save();
        }

        private LoginViewModel CreateLoginViewModel(int port)
        {
            // The manager starts without credentials; the TimeSpan is the same argument the
            // renewal test below shrinks to 400 ms.
            var session = new BackendSessionManager(Fixtures.CreateProxy(port), null, null, TimeSpan.FromMinutes(15));
            return new LoginViewModel(_messenger, session, new DesktopConfigProvider(), new CryptoProvider(session),
                new FixedDevice(), new DesktopKernel(new StandardKernel()), new ThreadDispatcher());
        }

        private async Task<LoginNotification> LogIn(LoginViewModel viewModel, string username, string password)
        {
            // TrySetResult rather than SetResult, so a second notification for the same login is
            // ignored instead of throwing.
            var notification = new TaskCompletionSource<LoginNotification>();
            _messenger.Register<GenericMessage<LoginNotification>>(this, m => notification.TrySetResult(m.Content));
            viewModel.Username = username;
            viewModel.Password = password;
            viewModel.LoginCommand.Execute(null);
            // Waiting for IsBusy to drop as well means assertions that read the view model or the
            // stored config run only after the command has finished.
            await Fixtures.Until(() => notification.Task.IsCompleted && !viewModel.IsBusy);
            // Without this, a second LogIn in the same test would leave the first handler
            // registered as well.
            _messenger.Unregister(this);
            return notification.Task.Result;
        }

        [Fact]
        public async Task LoginWithTheRightPasswordAnnouncesTheUserAndTheDatabaseNamedAfterTheUserId()
        {
            var notification = await LogIn(CreateLoginViewModel(_server.Port), "ann", "secret");

            Assert.True(notification.Success);
            // The notification carries the user id the server returned, not the name typed in, and
            // the same id is now stored in the config.
            Assert.Equal("ann~7", notification.Username);
            Assert.Equal("ann~7", new DesktopConfigProvider().UserId);
        }

        [Fact]
        public void LoginAsksForANameAndAPassword()
        {
            var viewModel = CreateLoginViewModel(_server.Port);

            // A name of only whitespace counts as missing, just as an empty password does.
            viewModel.Username = " ";
            viewModel.Password = "secret";
            Assert.False(viewModel.LoginCommand.CanExecute(null));
            viewModel.Username = "ann";
            viewModel.Password = "";
            Assert.False(viewModel.LoginCommand.CanExecute(null));
            viewModel.Password = "secret";
            Assert.True(viewModel.LoginCommand.CanExecute(null));
        }

        [Fact]
        public async Task LoginWithAWrongPasswordFails()
        {
            var notification = await LogIn(CreateLoginViewModel(_server.Port), "ann", "wrong");

            Assert.False(notification.Success);
        }

        [Fact]
        public async Task LoginAgainstAWebServerThatIsNotTheBookServerFails()
        {
            var port = Fixtures.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            // Answers only the first request, with status 200 and an HTML page, so the reply is
            // neither JSON nor anything the book server would send.
            listener.GetContextAsync().ContinueWith(request =>
            {
                var page = System.Text.Encoding.UTF8.GetBytes("<html><body>It works!</body></html>");
                request.Result.Response.OutputStream.Write(page, 0, page.Length);
                request.Result.Response.Close();
            });
            try
            {
                var notification = await LogIn(CreateLoginViewModel(port), "ann", "secret");

                Assert.False(notification.Success);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task LoginWithoutTheServerSucceedsWithTheUserIdOfTheLastLogin()
        {
            // This first login stores ann's user id. The second login goes to a port with no
            // listener and succeeds offline, using that stored id.
            await LogIn(CreateLoginViewModel(_server.Port), "ann", "secret");

            var notification = await LogIn(CreateLoginViewModel(Fixtures.FreePort()), "ann", "secret");

            Assert.True(notification.Success);
            Assert.Equal("ann~7", notification.Username);
        }

        [Fact]
        public async Task RememberMeKeepsTheCredentialsEncryptedForTheNextStartUntilALoginWithoutIt()
        {
            var first = CreateLoginViewModel(_server.Port);
            first.RememberMe = true;
            await LogIn(first, "ann", "secret");
            // The stored password bytes must not be the plain text, which shows it is kept
            // encrypted.
            Assert.NotEqual("secret", System.Text.Encoding.UTF8.GetString(new DesktopConfigProvider().Password));

            var second = CreateLoginViewModel(_server.Port);
            // A fresh view model loads the remembered name, password and flag from the config.
            Assert.Equal("ann", second.Username);
            Assert.Equal("secret", second.Password);
            Assert.True(second.RememberMe);

            // Logging in with RememberMe off must clear what was remembered, so the next view
            // model starts empty.
            second.RememberMe = false;
            await LogIn(second, "ann", "secret");
            var third = CreateLoginViewModel(_server.Port);
            Assert.True(string.IsNullOrEmpty(third.Username));
            Assert.False(third.RememberMe);
        }

        [Fact]
        public async Task TheSessionIsRenewedBeforeItExpires()
        {
            // With a 400 ms period, the token taken by RefreshSession should be replaced soon
            // after Start; Until waits until it differs.
            var manager = new BackendSessionManager(_server.CreateProxy(), "ann", "secret", TimeSpan.FromMilliseconds(400));
            await manager.RefreshSession();
            var first = manager.Session.Token;

            manager.Start();

            await Fixtures.Until(() => manager.Session.Token != first);
            Assert.False(string.IsNullOrEmpty(manager.Session.Token));
        }

        [Fact]
        public async Task LogoutEndsTheSessionOnTheServer()
        {
            var proxy = _server.CreateProxy();
            var session = await proxy.LoginAsync("bob", "hunter2");

            Assert.True(await proxy.LogoutAsync(session));

            // After logout, the stub server treats the token as unknown and answers 401, which the
            // proxy surfaces as a WebException.
            await Assert.ThrowsAsync<WebException>(() => proxy.GetLibrariesAsync(session));
        }

        [Fact]
        public async Task TheUpdateCheckReadsTheServersVersionAndGivesNothingWithoutIt()
        {
            var session = await _server.LogIn("ann", "secret");

            Assert.Equal("12;", await _server.CreateProxy().GetLatestVersionNumber(session));
            // With nothing listening, the version check returns an empty string instead of
            // throwing.
            Assert.Equal(string.Empty, await Fixtures.CreateProxy(Fixtures.FreePort()).GetLatestVersionNumber(session));
        }

        [Fact]
        public async Task ABookKeyOpensOnlyWithItsOwnersPrivateKeyAndThatOnlyWithTheOwnersPassword()
        {
            var proxy = _server.CreateProxy();
            var ann = await proxy.LoginAsync("ann", "secret");
            var bob = await proxy.LoginAsync("bob", "hunter2");
            // Item 3 must be in ann's items, or the server answers 403 instead of a zip.
            var book = await proxy.DownloadProductAsync(new LibraryItem { Id = 3 }, ann);
            byte[] bookKey;
            using (var zip = new ZipArchive(new MemoryStream(book)))
            using (var key = new MemoryStream())
            {
                // The zip entry named key holds the book key, encrypted with RSA for ann's public
                // key.
                zip.Entries.Single(e => e.Name == "key").Open().CopyTo(key);
                bookKey = key.ToArray();
            }
            var crypto = new CryptoProvider(new BackendSessionManager(proxy, "ann", "secret", TimeSpan.FromMinutes(15)));
            // The private key arrives encrypted with the user's password, which the CryptoProvider
            // takes from the session manager it was given.
            var annKey = crypto.DecryptPrivateKey(await proxy.GetPrivateKeyAsync(ann));
            var bobKey = new CryptoProvider(new BackendSessionManager(proxy, "bob", "hunter2", TimeSpan.FromMinutes(15)))
                .DecryptPrivateKey(await proxy.GetPrivateKeyAsync(bob));

            // 32 bytes is the length of the AES book key the server generates.
            Assert.Equal(32, crypto.DecryptEpubKey(bookKey, annKey).Length);
            Assert.ThrowsAny<CryptographicException>(() => crypto.DecryptEpubKey(bookKey, bobKey));
            var wrongPassword = new CryptoProvider(new BackendSessionManager(proxy, "ann", "guess", TimeSpan.FromMinutes(15)));
            byte[] guessed = null;
            // A wrong password may either throw or produce wrong bytes; the test accepts both, as
            // long as it does not recover ann's key.
            try
            {
                guessed = wrongPassword.DecryptPrivateKey(await proxy.GetPrivateKeyAsync(ann));
            }
            catch (CryptographicException)
            {
            }
            Assert.False(guessed != null && guessed.SequenceEqual(annKey));
        }
    }
}
