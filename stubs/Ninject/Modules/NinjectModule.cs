// Stand-in for Ninject: a small working container, only the members this program calls.
using System.Collections.Generic;

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        // Called by the kernel once; the module records its bindings, which the kernel then reads.
        void OnLoad(IKernel kernel);
        IEnumerable<Binding> Bindings { get; }
    }

    public abstract class NinjectModule : INinjectModule
    {
        private readonly List<Binding> _bindings = new List<Binding>();

        public IKernel Kernel { get; private set; }

        public IEnumerable<Binding> Bindings
        {
            get { return _bindings; }
        }

        public abstract void Load();

        public void OnLoad(IKernel kernel)
        {
            Kernel = kernel;
            _bindings.Clear();
            Load();
        }

        protected BindingSyntax<T> Bind<T>()
        {
            var binding = new Binding(typeof(T));
            _bindings.Add(binding);
            return new BindingSyntax<T>(binding);
        }
    }
}
