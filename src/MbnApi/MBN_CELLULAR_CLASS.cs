using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// An enumeration that identifies the radio technology that a device supports
    /// </summary>
    [Guid("DCBBBAB6-6002-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_CELLULAR_CLASS")]
    public enum MBN_CELLULAR_CLASS : int
    {
        /// <summary>
        /// Values mirror the native enum and must not be renumbered.
        /// </summary>
        MBN_CELLULAR_CLASS_NONE = 0,
        MBN_CELLULAR_CLASS_GSM = 1,
        MBN_CELLULAR_CLASS_CDMA = 2,
    }
}
