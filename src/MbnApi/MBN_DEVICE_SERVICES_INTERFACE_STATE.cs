/*
 * Values received through OnInterfaceStateChange. They must stay 0 and 1 to match the numbers the
 * native side sends.
 */
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("386077A0-275B-45B6-9B32-C343A6749E86")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_DEVICE_SERVICES_INTERFACE_STATE")]
    public enum MBN_DEVICE_SERVICES_INTERFACE_STATE : int
    {
        MBN_DEVICE_SERVICES_CAPABLE_INTERFACE_ARRIVAL = 0,
        MBN_DEVICE_SERVICES_CAPABLE_INTERFACE_REMOVAL = 1
    }
}
