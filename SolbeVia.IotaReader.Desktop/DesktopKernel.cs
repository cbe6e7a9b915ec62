/*
 * Adapts a Ninject kernel to the app's own IKernel interface, passing resolution and module
 * loading straight through to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ninject;
using Ninject.Modules;
using SolbeVia.IotaReader.Common;

namespace SolbeVia.IotaReader.Desktop
{
    public class DesktopKernel : Common.IKernel, IFluent
    {
        private readonly Ninject.IKernel _kernel;

        public DesktopKernel(Ninject.IKernel kernel)
        {
            _kernel = kernel;
        }

        public T Get<T>() { return _kernel.Get<T>(); }

        public IEnumerable<T> GetAll<T>() { return _kernel.GetAll<T>(); }

        /// <summary>
        /// Every object passed must be a Ninject module; otherwise the cast throws
        /// InvalidCastException when the modules are enumerated.
        /// </summary>
        public void Load(params object[] modules) { _kernel.Load(modules.Cast<INinjectModule>()); }

        Type IFluent.GetType() { return GetType(); }
    }
}
