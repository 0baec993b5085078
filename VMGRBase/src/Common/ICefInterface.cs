/*
 * Declares an IUnknown-based COM interface with one call to initialise CEF and one to dispose it.
 */
using System.Runtime.InteropServices;

namespace VMGRBase.Common {
    /// <summary>
    /// Cef接続用
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICefInterface {
        void InitialCef();
        void DisposeCef();
    }

}
