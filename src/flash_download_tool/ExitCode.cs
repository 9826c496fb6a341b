namespace flash_download_tool
{
    /// <summary>
    /// Codes returned by the console, the port strategies and the jobs; each value is the
    /// published exit code in RET.
    /// </summary>
    public enum ExitCode
    {
        OK = RET.OK,
        ERR_ARG = RET.NO_VALID_ARGUMENT,
        ARG_HELP = RET.ARGUMENT_HELP,
        ERR_UNHANDLED = RET.UNHANDLED_EXCEPTION,
        ERR_NO_MODULE = RET.NO_SWI_MODULE_AVAILABLE,
        ERR_NO_FASTBOOT = RET.FASTBOOT_NOT_INSTALLED,
        ERR_MBIM_DEV = RET.INTERNAL_AT_PORT_CHECK_FAIL,
        ERR_OPEN_PORT = RET.MBIM_OPEN_FAIL,
        ERR_EXECUTE = RET.INTERNAL_AT_PORT_EXECUTE_INPUT_FAIL,
        ERR_WRITE_PORT = RET.MBIM_EXECUTE_FAIL,
        /// <summary>
        /// The status error that AtCmdJobBase retries.
        /// </summary>
        ERR_READ_PORT = RET.MBIM_EXECUTE_STATUS_ERROR,
        ERR_CLOSE_PORT = RET.MBIM_CLOSE_FAIL
    }
}
