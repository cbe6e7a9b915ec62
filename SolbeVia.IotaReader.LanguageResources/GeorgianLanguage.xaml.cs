/*
 * Exposes the Georgian resources to MEF importers as a ResourceDictionary tagged with Culture
 * metadata "ka-GE".
 */
using System.ComponentModel.Composition;
using System.Windows;

namespace SolbeVia.IotaReader.LanguageResources
{
    [ExportMetadata("Culture", "ka-GE")]
    [Export(typeof(ResourceDictionary))]
    public partial class GeorgianLanguage
    {
        public GeorgianLanguage()
        {
            // Fills this dictionary from its paired XAML markup.
            InitializeComponent();
        }
    }
}
