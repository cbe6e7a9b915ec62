// Stand-in for the SHDocVw (Internet Explorer) COM interop. The program only casts to
// InternetExplorer with "as" and never calls a member, so an empty marker interface is
// enough; the cast yields null, which the caller already handles.
namespace SHDocVw
{
    public interface InternetExplorer
    {
    }
}
