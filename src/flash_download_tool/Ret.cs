/*
 * Integer result codes shared across the tool, where OK is zero and every other value names one
 * failure. Values are grouped by range: 1 to 25 for input, device and firmware checks, 31 to 44
 * for arguments, files, port sessions and fastboot, 91 for an unhandled exception, and 101 upward
 * for internal checks.
 */
namespace flash_download_tool
{
    public static class RET
    {
        public const int OK = 0;
        public const int NO_VALID_ARGUMENT = 1;
        public const int INVALID_SOP_FORMAT_FILE = 2;
        public const int INVALID_FWI_FORMAT_FILE = 3;
        public const int INVALID_MCF_FORMAT_FILE = 4;
        public const int UNSUPPORTED_INPUT_FILE_FORMATS = 5;
        public const int MISSING_MBIM_CLIENT_FILE = 6;
        public const int MISSING_MBIM_INTERFACE_FILE = 7;
        public const int UNSUPPORTED_DEVICE_MODEL = 8;
        public const int UPGRADE_TO_SAME_FIRMWARE = 9;
        public const int CANT_ACCESS_COM_PORT = 10;
        public const int NO_SWI_MODULE_AVAILABLE = 11;
        public const int INCORRECT_FLASH_TYPE = 12;
        public const int LAUNCH_FLASH_PROGRAMMER_FAIL = 13;
        public const int DOWNLOAD_PORT_IS_NOT_RECOGNIZED = 14;
        public const int DOWNLOAD_PORT_OPEN_FAIL = 15;
        public const int IMPREF_ONLY_SUPPORT_MCF_IMAGE = 16;
        public const int FASTBOOT_NOT_INSTALLED = 17;
        public const int NO_ALLOW_TO_DOWNGRADE = 18;
        public const int MODULE_FIRMWARE_VERSION_CHECK_FAIL = 19;
        public const int MODULE_REMOVED = 20;
        public const int FASTBOOT_FILE_MISSING = 21;
        public const int GET_DEVICE_REG_PROPERTY_FAIL = 22;
        public const int UNSUPPORTED_MODULE_SOFTWARE_VERSION = 23;
        public const int INVALID_FSN = 24;
        public const int FSN_MISMATCH = 25;

        /// <summary>
        /// Numbering jumps from 25 to 31 here, so 26 through 30 are unassigned; keep any new code
        /// unique.
        /// </summary>
        public const int ARGUMENT_HELP = 31;
        public const int FILE_NOT_EXIST = 32;
        /// <summary>
        /// The MBIM codes cover the device-service session steps.
        /// </summary>
        public const int MBIM_OPEN_FAIL = 33;
        public const int MBIM_EXECUTE_FAIL = 34;
        public const int MBIM_EXECUTE_STATUS_ERROR = 35;
        public const int MBIM_CLOSE_FAIL = 36;
        /// <summary>
        /// Serial codes 37 to 39 follow the same open, execute, close order as the MBIM codes
        /// before them.
        /// </summary>
        public const int SERIAL_OPEN_FAIL = 37;
        public const int SERIAL_EXECUTE_FAIL = 38;
        public const int SERIAL_CLOSE_FAIL = 39;
        public const int AT_COMMAND_EXECUTE_FAIL = 40;
        public const int FASTBOOT_DEVICE_NOT_EXIST = 41;
        public const int FASTBOOT_EXECUTE_FAIL = 42;
        public const int FASTBOOT_COMMAND_FAILED = 43;
        public const int RESET_FAIL = 44;

        /// <summary>
        /// 91 sits alone between the session codes and the internal ranges.
        /// </summary>
        public const int UNHANDLED_EXCEPTION = 91;

        /// <summary>
        /// Internal codes begin at 101, well clear of the 1 to 91 range.
        /// </summary>
        public const int INTERNAL_AT_PORT_CHECK_FAIL = 101;
        public const int INTERNAL_CHECK_OUTPUT_ERROR = 102;
        public const int INTERNAL_CHECK_OUTPUT_NOT_READY = 103;
        /// <summary>
        /// A second internal group starts at 201, separate from 101 to 103.
        /// </summary>
        public const int INTERNAL_CREATE_JOB_FAIL = 201;
        public const int INTERNAL_AT_PORT_EXECUTE_INPUT_FAIL = 202;
    }
}
