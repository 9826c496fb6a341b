using System.Collections.Generic;

namespace flash_download_tool
{
    /// <summary>
    /// For one single profile all variables/options are stored in the InputArg class
    /// </summary>
    public static class InputArg
    {
        #region Non-reference command line switches (modifiable outside command line record)
        /// <summary>
        /// Starts empty and is shared process-wide, since the class is static.
        /// </summary>
        public static List<string> firmware_file_List { get; set; } = new List<string>();// This is affected by "scan the directory for DL tool script"
        #endregion

        public static string impref_string { get; set; } = "";//default value for single profile
        public static bool fastbootDownload { get; set; } = false; // default value is false
        public static bool exit_dl_complete { get; set; } = false; // default value is false
        /// <summary>
        /// Also gates all writes to the log file in Utility.writeLog.
        /// </summary>
        public static bool showDebug_Msg { get; set; } = false; // default value is false
        //default is restore gpio sar config as noted in original design, if SDX12/15 is given, this flag is not used
        public static bool backup_gpiosar { get; set; } = false;

    }

    public static class Global
    {
        /// <summary>
        /// Path of the debug log file; with the empty default the file write throws, and writeLog
        /// catches and ignores that error.
        /// </summary>
        public static string userTempLog { get; set; } = "";
    }
}
