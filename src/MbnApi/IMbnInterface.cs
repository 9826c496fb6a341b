using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// An object that identifies a network interface on the mobile broadband device for interface-wide actions.
    /// </summary>
    [Guid("DCBBBAB6-2001-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnInterface
    {
        /// <summary>
        /// The identifier that IMbnDeviceServicesManager.GetDeviceServicesContext takes.
        /// </summary>
        [DispId(5134)]
        string InterfaceID { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [MethodImpl(MethodImplOptions.InternalCall)]
        MBN_INTERFACE_CAPS GetInterfaceCapability();

        /// <summary>
        /// Holds the vtable slot between GetInterfaceCapability and GetReadyState.
        /// </summary>
        void ReservedSlot1();

        [MethodImpl(MethodImplOptions.InternalCall)]
        MBN_READY_STATE GetReadyState();
    }
}
