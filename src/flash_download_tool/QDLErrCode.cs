namespace flash_download_tool
{
    /// <summary>
    /// Codes returned by the serial port strategy; SUCCESS is compared with ExitCode.OK, so it
    /// stays 0.
    /// </summary>
    public enum QDLErrCode
    {
        SUCCESS = RET.OK,
        ERR_OPEN_COM = RET.SERIAL_OPEN_FAIL,
        ERR_WRITE_SERIAL = RET.SERIAL_EXECUTE_FAIL,
        ERR_GENERAL_INPUT_ARG = RET.INTERNAL_AT_PORT_EXECUTE_INPUT_FAIL,
        ERR_ENTER = RET.INTERNAL_AT_PORT_CHECK_FAIL
    }
}
