/*
 * Registers the desktop app's services with Ninject. Platform services, views and the messenger
 * are mostly singletons, while the web request and config provider get a new instance per resolve.
 * The backend proxy and session manager receive fixed constructor arguments, and the repository
 * comes from a factory method that opens a per-user SQLite file, seeding it from an embedded empty
 * database, so DbFileName must be set before IRepository is first resolved.
 */
using SolbeVia.IotaReader.Desktop.Views;
using System;
using System.IO;
using GalaSoft.MvvmLight.Messaging;
using Ninject;
using Ninject.Activation;
using Ninject.Modules;
using SolbeVia.IotaReader.Common;
using SolbeVia.IotaReader.Desktop.Properties;
using WebClient = SolbeVia.IotaReader.Common.WebClient;

namespace SolbeVia.IotaReader.Desktop
{
    public class BaseContractModule : NinjectModule
    {
        public string DbFileName { get; set; }

        /// <summary>
        /// Runs once, on the first IRepository request, because the binding is singleton; with
        /// DbFileName "library" the file is &lt;ApplicationData&gt;\IotaReader\library.db.
        /// </summary>
        private IRepository CreateRepository(IContext context)
        {
            const string folderName = "IotaReader";

            string saveFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folderName);

            if (!Directory.Exists(saveFolder))
                Directory.CreateDirectory(saveFolder);

            string dbFile = Path.Combine(saveFolder, DbFileName);
            dbFile += ".db";

            // The bundled empty database is written only when the file is absent, so an existing
            // file and its data are left as they are.
            if (!File.Exists(dbFile))
                File.WriteAllBytes(dbFile, Resources.EmptyDbFile);

            // The dispatcher comes from this module's kernel, so it is the singleton
            // ThreadDispatcher bound in Load.
            return new SQLiteRepository("Data Source=" + dbFile, Kernel.Get<IThreadDispatcher>());
        }
        

        public override void Load()
        {
            Bind<Common.IKernel>().To<DesktopKernel>().InSingletonScope();
            Bind<IMessenger>().ToConstant(Messenger.Default).InSingletonScope();
            Bind<IWebRequest>().To<WebClient>();
            
            Bind<IChecksumProvider>().To<MD5ChecksumProvider>().InSingletonScope();
            Bind<IDeviceInfoProvider>().To<DeviceInfoProvider>().InSingletonScope();
            Bind<IConfigProvider>().To<DesktopConfigProvider>();
            Bind<ICryptoProvider>().To<CryptoProvider>().InSingletonScope();
            Bind<ITableOfContentReader>().To<TableOfContentReader>().InSingletonScope();
            Bind<IThreadDispatcher>().To<ThreadDispatcher>().InSingletonScope();

            Bind<BookView>().ToSelf().InSingletonScope();
            Bind<CatalogView>().ToSelf().InSingletonScope();
            Bind<LoginView>().ToSelf().InSingletonScope();
            Bind<BrowserEvents>().ToSelf().InSingletonScope();
            
            // Singleton, so every consumer shares one proxy built with the server address from
            // application settings and the platform tag "windesktop".
            Bind<IBackendProxy>().To<BackendProxy>().InSingletonScope().WithConstructorArgument("address", Settings.Default.ServerAddress)
                                                                       .WithConstructorArgument("platform", "windesktop")
                                                                       .WithConstructorArgument("salt", "SALT_PLACEHOLDER");
            Bind<IBackendSessionManager>().To<BackendSessionManager>().InSingletonScope()
                .WithConstructorArgument("username", null)
                .WithConstructorArgument("password", null)
                .WithConstructorArgument("expiration", TimeSpan.FromMinutes(15));
            Bind<IRepository>().ToMethod(CreateRepository).InSingletonScope();

        }
    }
}
