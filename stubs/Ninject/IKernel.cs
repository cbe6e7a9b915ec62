// Stand-in for Ninject: a small working container, only the members this program calls.
using System;
using System.Collections.Generic;
using Ninject.Modules;

namespace Ninject
{
    public interface IKernel
    {
        T Get<T>();
        IEnumerable<T> GetAll<T>();
        void Load(IEnumerable<INinjectModule> modules);
        IEnumerable<INinjectModule> GetModules();
    }

    // Thrown when a service has no binding and cannot be built on its own.
    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
    }
}
