/*
 * Attaches an event sink to a COM source: Advise registers the sink and returns a cookie, and
 * Unadvise needs that cookie to detach it.
 */
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("B196B286-BAB4-101A-B69C-00AA00341D07")]
    [TypeIdentifier]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IConnectionPoint
    {
        void ReservedSlot1();

        void ReservedSlot2();

        void Advise([In] [MarshalAs(UnmanagedType.IUnknown)] object pUnkSink, out uint pdwCookie);

        void Unadvise([In] uint dwCookie);
    }
}
