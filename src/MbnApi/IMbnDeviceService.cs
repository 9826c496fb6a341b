/*
 * Device service handle whose open, close and query calls return at once with a request id. Their
 * results arrive later through the matching IMbnDeviceServicesEvents callbacks.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// An object that allows the manipulation of settings on a device
    /// </summary>
    [Guid("B3BB9A71-DC70-4BE9-A4DA-7886AE8B191B")]
    [TypeIdentifier]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnDeviceService
    {
        /// <summary>
        /// Methods map to vtable slots in declaration order. These reserved slots keep every later
        /// method, including the property getter, at its native position.
        /// </summary>
        void ReservedSlot1();

        void OpenCommandSession([Out] out uint requestID);

        void CloseCommandSession([Out] out uint requestID);

        void ReservedSlot2();

        void QueryCommand([In] uint commandID, [In] Array deviceServiceData, [Out] out uint requestID);

        void ReservedSlot3();

        void ReservedSlot4();

        void ReservedSlot5();

        void ReservedSlot6();

        void ReservedSlot7();

        [DispId(8226)]
        int IsCommandSessionOpen { [MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
