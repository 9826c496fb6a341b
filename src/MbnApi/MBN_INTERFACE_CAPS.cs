/*
 * Capability record returned by value from IMbnInterface.GetInterfaceCapability. Sequential layout
 * with 4-byte packing means field order and field types must mirror the native struct exactly.
 */
using System.Runtime.InteropServices;

namespace MbnApi
{
    //capability of the network interface of the communication device
    [Guid("CD1A4B17-BDC9-11DC-A8A8-001321F1405F")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_INTERFACE_CAPS")]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MBN_INTERFACE_CAPS
    {
        /// <summary>
        /// The enum has an int base, so it takes four bytes, like the native field.
        /// </summary>
        public MBN_CELLULAR_CLASS cellularClass;

        public MBN_VOICE_CLASS voiceClass;

        public uint dataClass;

        /// <summary>
        /// Each BSTR field holds a pointer in the native layout and is turned into a managed string
        /// when the struct is returned.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string customDataClass;

        public uint gsmBandClass;

        public uint cdmaBandClass;

        [MarshalAs(UnmanagedType.BStr)]
        public string customBandClass;

        public uint smsCaps;

        public uint controlCaps;

        [MarshalAs(UnmanagedType.BStr)]
        public string deviceID;

        [MarshalAs(UnmanagedType.BStr)]
        public string manufacturer;

        [MarshalAs(UnmanagedType.BStr)]
        public string model;

        [MarshalAs(UnmanagedType.BStr)]
        public string firmwareInfo;
    }
}
