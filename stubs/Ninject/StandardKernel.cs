// Stand-in for Ninject: a small working container, only the members this program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Ninject.Modules;

namespace Ninject
{
    // When a service is bound more than once, Get<T> uses the last binding; GetAll<T> returns all, in binding order.
    public class StandardKernel : IKernel
    {
        private readonly object _sync = new object();
        private readonly List<INinjectModule> _modules = new List<INinjectModule>();
        private readonly List<Binding> _bindings = new List<Binding>();

        public StandardKernel(params INinjectModule[] modules)
        {
            Load(modules);
        }

        public void Load(IEnumerable<INinjectModule> modules)
        {
            foreach (INinjectModule module in modules)
            {
                module.OnLoad(this);
                lock (_sync)
                {
                    _modules.Add(module);
                    _bindings.AddRange(module.Bindings);
                }
            }
        }

        public IEnumerable<INinjectModule> GetModules()
        {
            lock (_sync)
                return _modules.ToList();
        }

        public T Get<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public IEnumerable<T> GetAll<T>()
        {
            return BindingsFor(typeof(T)).Select(b => (T)b.Resolve(this)).ToList();
        }

        private List<Binding> BindingsFor(Type service)
        {
            lock (_sync)
                return _bindings.Where(b => b.Service == service).ToList();
        }

        private object Resolve(Type service)
        {
            if (service == typeof(IKernel) || service == typeof(StandardKernel))
                return this;

            // Ninject throws ActivationException when more than one binding matches a Get, whereas
            // this stub quietly takes the last.
            Binding binding = BindingsFor(service).LastOrDefault();
            if (binding != null)
                return binding.Resolve(this);

            if (service.IsClass && !service.IsAbstract && !service.ContainsGenericParameters && service != typeof(string))
                return Construct(service, null);

            throw new ActivationException("Cannot resolve " + service.FullName + ": no binding, and it is not a concrete class.");
        }

        internal object Construct(Type type, IDictionary<string, object> arguments)
        {
            // Takes the longest public constructor even when its parameters cannot be resolved;
            // Ninject prefers an [Inject] constructor and otherwise scores constructors by the
            // parameters it can resolve.
            ConstructorInfo ctor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault();
            if (ctor == null)
                throw new ActivationException("Cannot activate " + type.FullName + ": it has no public constructor.");

            try
            {
                object[] values = ctor.GetParameters()
                    .Select(p => arguments != null && arguments.ContainsKey(p.Name) ? arguments[p.Name] : Resolve(p.ParameterType))
                    .ToArray();
                return ctor.Invoke(values);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
