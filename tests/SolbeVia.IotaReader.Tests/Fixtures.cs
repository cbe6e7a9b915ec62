using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SolbeVia.IotaReader.Common;
using SolbeVia.IotaReader.Desktop;
using SolbeVia.IotaReader.Desktop.Properties;
using Xunit;
using WebClient = SolbeVia.IotaReader.Common.WebClient;

// The view models share static state (StaticSession, CatalogViewModel's repository and folders).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolbeVia.IotaReader.Tests
{
    /// <summary>
    /// Joins the program's own classes the way BaseContractModule does, on this machine.
    /// </summary>
    internal static class Fixtures
    {
        public const string Salt = "SALT_PLACEHOLDER";

        /// <summary>
        /// A fresh user database written from the embedded empty one, as CreateRepository writes it.
        /// </summary>
        public static SQLiteRepository CreateRepository()
        {
            var file = Path.Combine(Path.GetTempPath(), "iota-" + Guid.NewGuid().ToString("N") + ".db");
            File.WriteAllBytes(file, Resources.EmptyDbFile);
            return new SQLiteRepository("Data Source=" + file, new ThreadDispatcher());
        }

        /// <summary>
        /// The same file as another program holds it while it writes: the repository's own writes
        /// wait a second for it, then fail. Disposing the connection lets the file go.
        /// </summary>
        public static SQLiteConnection Lock(SQLiteRepository repository, out SQLiteRepository lockedOut)
        {
            lockedOut = new SQLiteRepository(repository.Database + ";Default Timeout=1", new ThreadDispatcher());
            var connection = new SQLiteConnection(repository.Database);
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "BEGIN IMMEDIATE";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static BackendProxy CreateProxy(int port)
        {
            return new BackendProxy(new WebClient(), new MD5ChecksumProvider(), "http://localhost:" + port + "/", "windesktop", Salt);
        }

        public static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
                await Task.Delay(50);
            Assert.True(condition(), "timed out");
        }
    }

    /// <summary>
    /// The book server stand-in on a free loopback port, offering version 12.
    /// </summary>
    public sealed class BookServerFixture : IDisposable
    {
        private readonly BookServer.BookServer _server;

        public BookServerFixture()
        {
            Port = Fixtures.FreePort();
            _server = new BookServer.BookServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), Port, Fixtures.Salt, "12;");
            _server.Start();
        }

        public int Port { get; private set; }

        public BackendProxy CreateProxy()
        {
            return Fixtures.CreateProxy(Port);
        }

        public async Task<SessionToken> LogIn(string username, string password)
        {
            return await CreateProxy().LoginAsync(username, password);
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }

    /// <summary>
    /// This machine's processor id and model, which the real provider reads through WMI.
    /// </summary>
    internal class FixedDevice : IDeviceInfoProvider
    {
        public string DeviceId()
        {
            return "BFEBFBFF000906EA";
        }

        public string DeviceModel()
        {
            return "Desktop";
        }
    }

    /// <summary>
    /// A window's thread: one thread that runs, one at a time, what is posted to its
    /// SynchronizationContext, so whatever blocks it holds up every continuation meant for it.
    /// </summary>
    internal sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public UiThread()
        {
            new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in _queue.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true }.Start();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Run(() => { d(state); return true; }).Wait();
        }

        public Task<T> Run<T>(Func<T> function)
        {
            var result = new TaskCompletionSource<T>();
            Post(state =>
            {
                try
                {
                    result.SetResult(function());
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            }, null);
            return result.Task;
        }
    }
}
