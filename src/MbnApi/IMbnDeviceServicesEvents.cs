/*
 * Callback interface that the device services layer calls on a sink registered with Advise, such
 * as DeviceServicesEventsSink. Each completion event carries the requestID returned by the call
 * that started it. The sink is a managed object called through this vtable, so every method must
 * stay in this order, even one whose body is empty.
 */
using System;
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("0A900C19-6824-4E97-B76E-CF239D0CA642")]
    [TypeIdentifier]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnDeviceServicesEvents
    {
        /// <summary>
        /// status is marshalled as an HRESULT in an int: zero means success and negative values
        /// mean failure.
        /// </summary>
        void OnQuerySupportedCommandsComplete([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] Array commandIDList, [MarshalAs(UnmanagedType.Error), In] int status, [In] uint requestID);

        void OnOpenCommandSessionComplete([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [MarshalAs(UnmanagedType.Error), In] int status, [In] uint requestID);

        void OnCloseCommandSessionComplete([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [MarshalAs(UnmanagedType.Error), In] int status, [In] uint requestID);

        void OnSetCommandComplete([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] uint responseID, [In] Array deviceServiceData, [MarshalAs(UnmanagedType.Error), In] int status, [In] uint requestID);

        /// <summary>
        /// responseID and deviceServiceData carry the reply to QueryCommand, and the caller matches
        /// the reply to its request by requestID.
        /// </summary>
        void OnQueryCommandComplete([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] uint responseID, [In] Array deviceServiceData, [MarshalAs(UnmanagedType.Error), In] int status, [In] uint requestID);

        void OnEventNotification([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] uint eventID, [In] Array deviceServiceData);

        void OnOpenDataSessionComplete([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [MarshalAs(UnmanagedType.Error), In] int status, [In] uint requestID);

        void OnCloseDataSessionComplete([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [MarshalAs(UnmanagedType.Error), In] int status, [In] uint requestID);

        void OnWriteDataComplete([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [MarshalAs(UnmanagedType.Error), In] int status, [In] uint requestID);

        void OnReadData([In] [MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] Array deviceServiceData);

        /// <summary>
        /// Not tied to any request: reports an interface arriving or leaving, with its id and an
        /// MBN_DEVICE_SERVICES_INTERFACE_STATE value.
        /// </summary>
        void OnInterfaceStateChange([In] [MarshalAs(UnmanagedType.BStr)] string InterfaceID, [In] MBN_DEVICE_SERVICES_INTERFACE_STATE stateChange);
    }
}
