/*
 * A COM-visible interface that declares no members for COM clients.
 */
using System.Runtime.InteropServices;

namespace LeafComService
{
    [ComVisible(true)]
    public interface IXMLHttpRequest
    {
    }
}
