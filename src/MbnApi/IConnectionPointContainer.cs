/*
 * Finds the connection point for an event interface id, and the caller then advises its sink on
 * the returned IConnectionPoint.
 */
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("B196B284-BAB4-101A-B69C-00AA00341D07")]
    [TypeIdentifier]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IConnectionPointContainer
    {
        void ReservedSlot1();

        void FindConnectionPoint([In] ref System.Guid riid, [MarshalAs(UnmanagedType.Interface)] out IConnectionPoint ppCP);
    }
}
