using SolbeVia.IotaReader.Common;

namespace SolbeVia.IotaReader.Desktop
{
    /// <summary>
    /// Hands the views their view models. Each is made on first use, so the repository is made only
    /// after login has named the user's database.
    /// </summary>
    public class ViewModelLocator
    {
        private Common.IKernel _kernel;
        private LoginViewModel _login;
        private CatalogViewModel _catalog;
        private ReaderViewModel _reader;

        public void Init(Common.IKernel kernel)
        {
            _kernel = kernel;
        }

        public LoginViewModel Login
        {
            get { return _login ?? (_login = _kernel.Get<LoginViewModel>()); }
        }

        public CatalogViewModel Catalog
        {
            get { return _catalog ?? (_catalog = _kernel.Get<CatalogViewModel>()); }
        }

        public ReaderViewModel Reader
        {
            get { return _reader ?? (_reader = _kernel.Get<ReaderViewModel>()); }
        }
    }
}
