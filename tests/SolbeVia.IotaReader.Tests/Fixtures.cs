using System;
using System.IO;
using SolbeVia.IotaReader.Common;
using SolbeVia.IotaReader.Desktop;
using SolbeVia.IotaReader.Desktop.Properties;

namespace SolbeVia.IotaReader.Tests
{
    /// <summary>
    /// Joins the program's own classes the way BaseContractModule does, on this machine.
    /// </summary>
    internal static class Fixtures
    {
        /// <summary>
        /// A fresh user database written from the embedded empty one, as CreateRepository writes it.
        /// </summary>
        public static SQLiteRepository CreateRepository()
        {
            var file = Path.Combine(Path.GetTempPath(), "iota-" + Guid.NewGuid().ToString("N") + ".db");
            File.WriteAllBytes(file, Resources.EmptyDbFile);
            return new SQLiteRepository("Data Source=" + file, new ThreadDispatcher());
        }
    }
}
