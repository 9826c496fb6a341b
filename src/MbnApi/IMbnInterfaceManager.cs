using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// Root object responsible for enumerating mobile broadband interfaces on the host computer.
    /// </summary>
    [Guid("DCBBBAB6-201B-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnInterfaceManager
    {
        void ReservedSlot1();

        /// <summary>
        /// Returns a SAFEARRAY of IUnknown, each element of which can be cast to IMbnInterface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType = typeof(IMbnInterface))]
        Array GetInterfaces();
    }
}
