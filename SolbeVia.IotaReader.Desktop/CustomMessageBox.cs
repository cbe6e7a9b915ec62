using System.Windows;

namespace SolbeVia.IotaReader.Desktop
{
    /// <summary>
    /// A message box owned by the given window, so it stays in front of it.
    /// </summary>
    public static class CustomMessageBox
    {
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            return MessageBox.Show(owner, text, caption, buttons, image);
        }
    }
}
