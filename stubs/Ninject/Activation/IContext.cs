// Stand-in for Ninject: a small working container, only the members this program calls.
namespace Ninject.Activation
{
    // Passed to ToMethod factories.
    public interface IContext
    {
        IKernel Kernel { get; }
    }
}
