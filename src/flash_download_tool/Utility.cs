using System;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using System.IO.Ports;
using System.Management;

namespace flash_download_tool
{
    /// <summary>
    /// NONE : normal check
    /// ERROR : like throught some return code
    /// INFO : print for end customized notice
    /// WARNING :something 
    /// UART, IO, ---like .NET std output need always print
    /// </summary>
    public static class Utility
    {
        #region toplevel encapsulated into Utility "Log" interface
        /// <summary>
        /// Write message to console
        /// </summary>
        public static void log(ConsOut flag, string message)
        {
            // Only ALWAYS goes to the console; every level, ALWAYS included, is sent to the debug
            // log file.
            if (flag == ConsOut.ALWAYS)
            {
                Console.WriteLine(message);
            }
            writeLog(message);
        }

        public static void logNoLine(ConsOut flag, string message)
        {
            if (flag == ConsOut.ALWAYS)
            {
                Console.Write(message);
            }
            writeLog(message);
        }
        #region helper function
        /// <summary>
        /// Serializes file appends so lines written from several threads do not interleave.
        /// </summary>
        private static readonly object _logLock = new object();

        // [Base protection]: Make sure the guard with (showDebug_Msg==true) has been applied
        // [Log] -d 
        // [Console] Program control (NONE, INFO, WARNING, ERROR, CUSTOM)   
        private static void writeLog(string message)
        {
            // The log file is written only when debug output is on; otherwise messages not flagged
            // ALWAYS are discarded.
            if (InputArg.showDebug_Msg)
            {
                lock (_logLock) 
                {
                    try {
                        // Both branches produce the same result: the file is created if it is
                        // missing and appended to if it exists.
                        if (File.Exists(Global.userTempLog))
                        {
                            // The timestamp has no year, for example "0314_09:05:07.123 message".
                            File.AppendAllText(Global.userTempLog, DateTime.Now.ToString("MMdd_HH:mm:ss.fff") + " " + message + "\n");
                        }
                        else
                        {
                            File.WriteAllText(Global.userTempLog, DateTime.Now.ToString("MMdd_HH:mm:ss.fff") + " " + message + "\n");
                        }
                    }
                    catch { }
                }
            }
        }
            #endregion
        #endregion

        /// <summary>
        /// Just use to append log data after buffer write of modem bin
        /// </summary>
        public static void AppendAllBytes(string path, byte[] bytes)
        {
            // the FileStream instance is disposed when you exit the using block
            using (FileStream stream = new FileStream(path, FileMode.Append))
            {
                // FileMode.Append creates the file if it does not exist and always writes at its
                // end.
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
