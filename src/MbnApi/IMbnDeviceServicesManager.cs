/*
 * Entry point of the lookup chain: GetDeviceServicesContext maps a network interface id to the
 * context from which device services are then obtained.
 */
using System;
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("20A26258-6811-4478-AC1D-13324E45E41C")]
    [TypeIdentifier]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnDeviceServicesManager
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        IMbnDeviceServicesContext GetDeviceServicesContext([In] [MarshalAs(UnmanagedType.BStr)] string networkInterfaceID);
    }
}
