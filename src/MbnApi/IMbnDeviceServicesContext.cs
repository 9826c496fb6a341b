/*
 * Middle step of the lookup chain: GetDeviceService turns a device service id string, passed as a
 * BSTR, into an IMbnDeviceService for that interface.
 */
using System;
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("FC5AC347-1592-4068-80BB-6A57580150D8")]
    [TypeIdentifier]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnDeviceServicesContext
    {
        void ReservedSlot1();

        [return: MarshalAs(UnmanagedType.Interface)]
        IMbnDeviceService GetDeviceService([In] [MarshalAs(UnmanagedType.BStr)] string DeviceServiceID);
    }
}
