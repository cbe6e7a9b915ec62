// Stand-in for Ninject: a small working container, only the members this program calls.
using System;
using System.Collections.Generic;
using Ninject.Activation;

namespace Ninject
{
    // One Bind<T>() registration: how to build the service, and whether to keep one instance.
    public class Binding
    {
        private readonly object _lock = new object();
        private bool _created;
        private object _instance;

        internal Binding(Type service)
        {
            Service = service;
        }

        public Type Service { get; }
        internal Type Implementation { get; set; }
        internal Func<IContext, object> Method { get; set; }
        internal bool Singleton { get; set; }
        internal Dictionary<string, object> Arguments { get; } = new Dictionary<string, object>();

        internal object Resolve(StandardKernel kernel)
        {
            if (!Singleton)
                return Create(kernel);
            lock (_lock)
            {
                if (!_created)
                {
                    _instance = Create(kernel);
                    _created = true;
                }
                return _instance;
            }
        }

        private object Create(StandardKernel kernel)
        {
            if (Method != null)
                return Method(new Context(kernel));
            if (Implementation == null)
                throw new ActivationException("Binding for " + Service.FullName + " has no To, ToSelf, ToConstant or ToMethod.");
            return kernel.Construct(Implementation, Arguments);
        }

        private class Context : IContext
        {
            public Context(IKernel kernel) { Kernel = kernel; }
            public IKernel Kernel { get; }
        }
    }

    // Fluent syntax returned by NinjectModule.Bind<T>(); every call returns the same object.
    public class BindingSyntax<TService>
    {
        private readonly Binding _binding;

        internal BindingSyntax(Binding binding)
        {
            _binding = binding;
        }

        public BindingSyntax<TService> To<TImplementation>() where TImplementation : TService
        {
            _binding.Implementation = typeof(TImplementation);
            return this;
        }

        public BindingSyntax<TService> ToSelf()
        {
            _binding.Implementation = typeof(TService);
            return this;
        }

        public BindingSyntax<TService> ToConstant(TService value)
        {
            _binding.Method = context => value;
            return this;
        }

        public BindingSyntax<TService> ToMethod(Func<IContext, TService> factory)
        {
            _binding.Method = context => factory(context);
            return this;
        }

        public BindingSyntax<TService> InSingletonScope()
        {
            _binding.Singleton = true;
            return this;
        }

        // Used only when the kernel builds the implementation type itself (To / ToSelf).
        public BindingSyntax<TService> WithConstructorArgument(string parameterName, object value)
        {
            _binding.Arguments[parameterName] = value;
            return this;
        }
    }
}
