/*
 * Exposes the Russian resources to MEF importers as a ResourceDictionary tagged with Culture
 * metadata "ru-RU".
 */
using System.ComponentModel.Composition;
using System.Windows;

namespace SolbeVia.IotaReader.LanguageResources
{
    [ExportMetadata("Culture", "ru-RU")]
    [Export(typeof(ResourceDictionary))]
    public partial class RussianLanguage
    {
        public RussianLanguage()
        {
            // Fills this dictionary from its paired XAML markup.
            InitializeComponent();
        }
    }
}
