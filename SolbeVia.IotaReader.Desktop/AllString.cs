namespace SolbeVia.IotaReader.Desktop
{
    /// <summary>
    /// The "all folders" label in the language chosen at login.
    /// </summary>
    public static class AllString
    {
        public static string Name { get; set; }
    }
}
