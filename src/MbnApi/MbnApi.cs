using System;
using System.Runtime.InteropServices;

namespace MbnApi
{
    // 摘要:
    //     Indicates the mobile broadband device readiness state.
    [Guid("DCBBBAB6-6003-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_READY_STATE")]
    public enum MBN_READY_STATE
    {
        //
        // 摘要:
        //     GSM/CDMA modem is off and ready to power on.
        MBN_READY_STATE_OFF = 0,
        //
        // 摘要:
        //     GSM/CDMA modem is powered on.
        MBN_READY_STATE_INITIALIZED = 1,
        //
        // 摘要:
        //     The SIM card has not been inserted in the slot.
        MBN_READY_STATE_SIM_NOT_INSERTED = 2,
        //
        // 摘要:
        //     The SIM card is a valid SIM, but the SIM data is malformed.
        MBN_READY_STATE_BAD_SIM = 3,
        //
        // 摘要:
        //     GSM/CDMA modem failure.
        MBN_READY_STATE_FAILURE = 4,
        //
        // 摘要:
        //     CDMA modem is not activated.
        MBN_READY_STATE_NOT_ACTIVATED = 5,
        //
        // 摘要:
        //     LPC is active.
        MBN_READY_STATE_DEVICE_LOCKED = 6,
        //
        // 摘要:
        //     SPC is active.
        MBN_READY_STATE_DEVICE_BLOCKED = 7,
        //
        // 摘要:
        //     GSM/CDMA modem is powered on but, the eSIM profile is not available.
        MBN_READY_STATE_NO_ESIM_PROFILE = 8
    }
    //
    // 摘要:
    //     Mobile broadband device voice class constants.
    [Guid("DCBBBAB6-6012-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_VOICE_CLASS")]
    public enum MBN_VOICE_CLASS
    {
        //
        // 摘要:
        //     None.
        MBN_VOICE_CLASS_NONE = 0,
        //
        // 摘要:
        //     No voice. Mobile broadband device is a data-only device.
        MBN_VOICE_CLASS_NO_VOICE = 1,
        //
        // 摘要:
        //     Can handle both circuit switched voice and data, but not simultaneously.
        MBN_VOICE_CLASS_SEPARATE_VOICE_DATA = 2,
        //
        // 摘要:
        //     Can handle both voice and data simultaneously.
        MBN_VOICE_CLASS_SIMULTANEOUS_VOICE_DATA = 3
    }
}
