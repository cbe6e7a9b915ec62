/*
 * Exposes the English resources to MEF importers as a ResourceDictionary tagged with Culture
 * metadata "en-US".
 */
using System.ComponentModel.Composition;
using System.Windows;

namespace SolbeVia.IotaReader.LanguageResources
{
    [ExportMetadata("Culture", "en-US")]
    [Export(typeof(ResourceDictionary))]
    public partial class EnglishLanguage
    {
        public EnglishLanguage()
        {
            // Fills this dictionary from its paired XAML markup.
            InitializeComponent();
        }
    }
}
