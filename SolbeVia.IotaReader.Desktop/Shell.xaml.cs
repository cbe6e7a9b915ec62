using System.Windows;
using System.Windows.Controls;
using SolbeVia.IotaReader.Desktop.Views;

namespace SolbeVia.IotaReader.Desktop
{
    /// <summary>
    /// The one window: it shows one view at a time, the login view first.
    /// </summary>
    public partial class Shell : Window
    {
        public Shell(LoginView loginView)
        {
            InitializeComponent();
            LoadContent(loginView);
        }

        public void LoadContent(UserControl view)
        {
            Content = view;
        }
    }
}
