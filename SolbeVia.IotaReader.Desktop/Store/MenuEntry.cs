using System.Collections.Generic;
using System.Linq;

namespace SolbeVia.IotaReader.Desktop.Store
{
    /// <summary>
    /// One line of the menu tree; the tree shows Name, and Tag is the Key that
    /// CatalogView.Click_TextBlock switches on.
    /// </summary>
    public class MenuEntry
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string ImagePath { get; set; }
        public string Foreground { get; set; }

        public string Tag
        {
            get { return Key; }
        }

        public virtual IEnumerable<object> Files
        {
            get { return null; }
        }
    }

    /// <summary>
    /// A menu heading; its children in the tree are its sub-groups, then its entries.
    /// </summary>
    public class MenuGroup : MenuEntry
    {
        public string Background { get; set; }
        public List<MenuGroup> SubGroups { get; set; }
        public List<MenuEntry> Entries { get; set; }

        public override IEnumerable<object> Files
        {
            get { return SubGroups.Concat<object>(Entries); }
        }
    }
}
