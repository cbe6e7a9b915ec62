using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SolbeVia.IotaReader.Common;
using Ninject;
using SolbeVia.IotaReader.Desktop.ViewModels;
using SolbeVia.IotaReader.Desktop.Views;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;

namespace SolbeVia.IotaReader.Desktop
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Versionado con el que se controla y actualiza la información en la aplicación
        /// cuando existe un cambio.
        /// </summary>
        public const int CURRENT_VERSION = 11;

        /// <summary>
        /// Vista mostrada actualmente
        /// </summary>
        private static UserControl _currentView;

        #region APP_DATA_CONSISTENCY

        /// <summary>
        /// Mira si existe la carpeta en `AppData` necesaria para que la aplicación se ejecute
        /// </summary>
        public static void CheckAppDataConsistency()
        {
            var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IotaReader");
            var di = new DirectoryInfo(localAppData);

            // Creating the folder first guarantees the recursive delete below finds it, even on
            // the first run.
            if (!di.Exists)
            {
                di.Create();
            }

            // The marker file is named after the version and holds the same text, e.g.
            // "IotaReader\11" containing "11". Raising CURRENT_VERSION makes the next start wipe
            // every local file.
            var file = Path.Combine(localAppData, CURRENT_VERSION.ToString());

            if (!File.Exists(file))
            {
                // Flush everything
                di.Delete(true);
                Thread.Sleep(10);
                Directory.CreateDirectory(localAppData);
                Thread.Sleep(10);
                File.WriteAllText(file, CURRENT_VERSION.ToString());
            }
        }

        #endregion

        #region STATIC METHODS

        /// <summary>
        /// Carga el contenido de una vista
        /// </summary>
        /// <param name="ucShell">User control de la ventana a cargar</param>
        public static void LoadContent(UserControl ucShell)
        {
            // Re-showing the view that is already current does nothing. _currentView changes only
            // after the Shell has loaded the view.
            if (_currentView == ucShell)
            {
                return;
            }

            ((Shell)Application.Current.MainWindow).LoadContent(ucShell);
            _currentView = ucShell;
        }

        #endregion

        #region EVENTS

        /// <summary>
        /// Método que se ejecuta con el evento de inicio de la aplicación
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Runs first so that a version change resets the folder before anything else uses it.
            CheckAppDataConsistency();

            // Definimos que excepciones manejaremos las generales
            // las mas específicas las manejamos en otros sitios.
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // Se construye el kernel que inicializará el viewmodellocator
            var locator = new ViewModelLocator();
            var kernel = new DesktopKernel(new StandardKernel(new BaseContractModule()));
            locator.Init(kernel);
            // The locator is registered before the Shell is resolved, so views that look up
            // "Locator" find it.
            Resources.Add("Locator", locator);

            // Inyecta componentes
            SetImportCatalog();

            // Must follow SetImportCatalog, because it reads dictionaries that composition has
            // filled in.
            SetLanguage();

            var shell = kernel.Get<Shell>();
            shell.Show();
        }

        /// <summary>
        /// Excepción general de la aplicación
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show(e.Exception.Message + Environment.NewLine + e.Exception.StackTrace + Environment.NewLine + e.Exception.Source, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            // Left unhandled, so after the message the exception keeps propagating and the
            // application ends.
            e.Handled = false;
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Inyecta los componentes necesarios para la aplicación
        /// </summary>
        private void SetImportCatalog()
        {
            try
            {
                // Every assembly in the application folder is scanned for exports. If composition
                // fails, the cause is shown and startup continues with nothing imported.
                var container = new CompositionContainer(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory));
                container.ComposeParts(BaseModel.Instance.ImportCatalog);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Inicializa la interfaz de usuario para determinado lenguaje
        /// </summary>
        /// <remarks>
        ///     Las resources se refieren a:
        ///         1. Los textos para los distintos idiomas (en Desktop/LanguageDictonaries/NombreCultura.xaml)
        /// </remarks>
        private void SetLanguage()
        {
            try
            {
                var cultureCode = "en-US";
                CultureInfo cultureInfo = new CultureInfo(cultureCode);
                Thread.CurrentThread.CurrentCulture = cultureInfo;
                Thread.CurrentThread.CurrentUICulture = cultureInfo;

                // The key check avoids a lookup failure on dictionaries without culture metadata.
                // Only an exact "en-US" match counts.
                var dict = BaseModel.Instance.ImportCatalog.ResourceDictionaryList.Where(d => d.Metadata.ContainsKey("Culture") && d.Metadata["Culture"].ToString().Equals(cultureCode)).FirstOrDefault();

                // If no dictionary matches, no texts are merged.
                if (dict != null && dict.Value != null)
                {
                    Resources.MergedDictionaries.Add(dict.Value);
                }
            }
            catch (Exception ex)
            {
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            //Mientras ClearCache sea distinto del valor por defecto
            if (CatalogView.ClearCache != false)
            {
                var config = new DesktopConfigProvider();
                var username = config.Username;

                var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IotaReader");

                var di = new DirectoryInfo(localAppData);

                try
                {
                    // This also removes the version marker, so the next start recreates the
                    // folder. Delete failures are ignored.
                    di.Delete(true);
                }
                catch (Exception ex)
                {
                }
            }
        }

        private void RegisterHotKey()
        {
        }

        #endregion

    }
}
