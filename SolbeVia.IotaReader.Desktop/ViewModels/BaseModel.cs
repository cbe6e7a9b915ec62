namespace SolbeVia.IotaReader.Desktop.ViewModels
{
    /// <summary>
    /// Holds what MEF composes at startup: the language dictionaries.
    /// </summary>
    public class BaseModel
    {
        private static readonly BaseModel _instance = new BaseModel();

        private BaseModel()
        {
            ImportCatalog = new ImportModule();
        }

        public static BaseModel Instance
        {
            get { return _instance; }
        }

        public ImportModule ImportCatalog { get; private set; }
    }
}
