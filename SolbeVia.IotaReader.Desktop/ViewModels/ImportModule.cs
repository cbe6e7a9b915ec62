/*
 * Gathers every MEF-exported ResourceDictionary, each held lazily alongside its metadata, so a
 * caller can choose one by metadata before building it.
 */
namespace SolbeVia.IotaReader.Desktop.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Windows;

    public class ImportModule
    {
        [System.ComponentModel.Composition.ImportMany(typeof(ResourceDictionary))]
        public IEnumerable<Lazy<ResourceDictionary, IDictionary<string, object>>> ResourceDictionaryList { get; set; }
    }
}
