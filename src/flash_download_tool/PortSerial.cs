using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace flash_download_tool
{
    /// <summary>
    /// Serial port strategy for the modem AT command port
    /// </summary>
    public class PortSerial : IPortStrategy<int>
    {
        //This is the timeout to wait for a respond after each command is executed on serial port.
        //It was originally 100ms, but since some command will take longer than 100ms to return a respond
        //(for example, reset with IMEI unchanged will last longer), we hereby extend it to 15 seconds
        private const int SERIAL_RESPONSE_TIMEOUT = 15000;//15 seconds
        #region variable
        /// <summary>
        /// Empty means no port has been found yet; check resets it and checkSerialPort fills it.
        /// </summary>
        private string lSerialPortName = "";
        private SerialPort lSerialPort;
        /// <summary>
        /// Auto-reset, so one Set releases exactly one WaitOne in execute and then clears itself.
        /// </summary>
        private readonly AutoResetEvent waitHandle = new AutoResetEvent(false);//when a final response line is processed, waitHandle.Set(), and execute() is waiting, take the signal and execute() return
        private List<string> executeOutput;//this array store the output log for each command (executeString)
        /// <summary>
        /// Holds a trailing partial line between reads so a reply split across two reads is joined
        /// before it is parsed.
        /// </summary>
        private StringBuilder rxBuffer = new StringBuilder();
        #endregion

        //implementation of IPortStrategy
        /// <summary>
        /// [no implementation] derived from IPortStrategy. 
        /// </summary>
        /// <returns> return 0 if afterWards process ok</returns>
        public int init()
        {
            return 0;
        }

        /// <summary>
        /// COM port detection, usually this port will be detected through COM port descriptions.
        /// </summary>
        /// <returns> return 0 if afterWards process ok</returns>
        public int check()
        {
            // Cleared first so a failed search cannot leave a name from an earlier run behind.
            lSerialPortName = "";

            // Get list of ports that can be used for QDL
            return checkSerialPort();
        }

        /// <summary>
        /// The serial port will be opened and following setting will use.
        /// Baud rate = 9600, parity = none, stop bit = 1, flow control = none.
        /// </summary>
        /// <returns> return 0 if afterWards process ok</returns>
        public async Task<int> open()
        {
            // A port that is already open is reused as it is; the settings below apply only on
            // first open or after disposePort has set the field to null.
            if (lSerialPort != null)
            {
                return 0;
            }
            try
            {
                // If check was not run or failed, the name is empty and the constructor or Open
                // throws, which lands in the general catch below.
                lSerialPort = new SerialPort(lSerialPortName);

                // set port settings
                lSerialPort.BaudRate = 9600;//The most important setting: Baud rate = 9600, this is according to SWIdl
                lSerialPort.Parity = Parity.None;
                lSerialPort.StopBits = StopBits.One;
                lSerialPort.DataBits = 8;
                lSerialPort.Handshake = Handshake.None;
                lSerialPort.RtsEnable = true;//due to not sure
                lSerialPort.DtrEnable = true;//due to not sure

                // Buffers are discarded right after opening so stale bytes cannot be read as the
                // reply to the first command.
                lSerialPort.Open();
                // Clear all serial buffer
                lSerialPort.DiscardInBuffer();
                lSerialPort.DiscardOutBuffer();
            }
            catch (IOException)
            {
                // The port is disposed and nulled on failure so a later open builds a new
                // SerialPort instead of returning 0 on a broken one.
                disposePort();
                Utility.log(ConsOut.ALWAYS, string.Format("\nError {0} : serial open io exception", (int)QDLErrCode.ERR_OPEN_COM));
                Utility.log(ConsOut.ALWAYS, "The process cannot access the file " + lSerialPortName + " because it is being used by another process.");
                return (int)QDLErrCode.ERR_OPEN_COM;
            }
            catch (Exception e)
            {
                disposePort();
                Utility.log(ConsOut.ALWAYS, string.Format("\nError {0} : serial open exception = {1}", (int)QDLErrCode.ERR_OPEN_COM, e.Message));
                return (int)QDLErrCode.ERR_OPEN_COM;
            }
            await Task.Delay(0); //stop warning
            return 0;
        }

        /// <summary>
        /// [Most important command] derived from IPortStrategy interface. 
        /// Following the standard of this function is very important!!
        /// output string putting into "executeOutput"
        /// </summary>
        /// <returns> return 0 if afterWards process ok</returns>
        public async Task<int> execute(string executeString)
        {
            //We try to send the cable, and keep checking if text is coming back every 10 mill seconds, if we have something come back (can be different cases), we end this function
            if (executeString == null || executeString.Length == 0)
            {
                Utility.log(ConsOut.ALWAYS, string.Format("\nError {0} : execute() input string fail", (int)QDLErrCode.ERR_GENERAL_INPUT_ARG));
                return (int)QDLErrCode.ERR_GENERAL_INPUT_ARG;
            }
            try
            {
                // Output, wait signal and partial-line buffer are reset before writing, so only
                // lines that arrive after this command count toward its reply.
                executeOutput = new List<string>();
                waitHandle.Reset();//set the wait signal semaphore sign the first
                rxBuffer.Clear();
                //debug only, dangerous, do not log executestring
                Utility.log(ConsOut.DEBUG, "PortSerial.execute(" + executeString + ")");
                // If the port is null here, the NullReferenceException is caught below and
                // reported as a write error.
                lSerialPort.Write(executeString + "\r\n");

            }
            catch (Exception e)
            {
                Utility.log(ConsOut.ALWAYS, string.Format("\nError {0} : serial execute exception = {1}", (int)QDLErrCode.ERR_WRITE_SERIAL, e.Message));
                disposePort();
                return (int)QDLErrCode.ERR_WRITE_SERIAL;
            }

            //polling mode
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < SERIAL_RESPONSE_TIMEOUT)
            {
                try
                {
                    // disposePort can null the port during the loop, so both checks are repeated
                    // on each pass.
                    if (lSerialPort != null && lSerialPort.IsOpen == true) //the happy flow usually resides here
                    {
                        if (lSerialPort != null && lSerialPort.BytesToRead > 0)
                        {
                            // Read all available data from the port buffer
                            processAvailableData(lSerialPort);
                        }
                    }
                }
                catch (IOException e)
                {
                    // A disconnect can come just after the final result line; if that line is
                    // still in the buffer the command counts as successful.
                    if (processLastDataBeforeClose()) //most exit here at this moment
                    {
                        return 0;
                    }
                    Utility.log(ConsOut.ALWAYS, string.Format("\nCode {0} : device disconnected during polling = {1}", (int)QDLErrCode.ERR_WRITE_SERIAL, e.Message));
                    // A dropped port is expected after commands that restart the modem, so for
                    // these it is treated as success.
                    if (executeString.ToLower().Contains("boothold") || executeString.ToLower().Contains("reset"))
                    {
                        return 0;
                    }
                    else
                    {
                        Utility.log(ConsOut.ALWAYS, string.Format("\nError {0} : device disconnected during polling = {1}", (int)QDLErrCode.ERR_WRITE_SERIAL, e.Message));
                        disposePort();
                        return (int)QDLErrCode.ERR_WRITE_SERIAL;
                    }

                }
                catch (Exception e)
                {
                    Utility.log(ConsOut.ALWAYS, string.Format("\nError {0} : polling exception = {1}", (int)QDLErrCode.ERR_WRITE_SERIAL, e.Message));
                    // Any other failure stops polling and falls through to the timeout path, which
                    // disposes the port and returns an error.
                    break;
                }
                // Polling delay: small check interval without 100ms penalty
                if (waitHandle.WaitOne(10))
                    return 0;
            }

            // if serial execute failllll
            Utility.log(ConsOut.ALWAYS, string.Format("\nError {0} : serial execute timeout", (int)QDLErrCode.ERR_WRITE_SERIAL));
            // After a timeout the port is closed, so the next open creates a new one.
            disposePort();
            return (int)QDLErrCode.ERR_WRITE_SERIAL;
        }

        /// <summary>
        /// derived from IPortStrategy interface. 
        /// </summary>
        /// <returns> return 0 if afterWards process ok</returns>
        public async Task<int> close()
        {
            disposePort();
            await Task.Delay(0); //stop compile warning
            return 0;
        }

        /// <summary>
        /// derived from IPortStrategy interface. 
        /// Output string of modem
        /// Return the output for last command only, if contains some unrelated string, it will be deleted
        /// </summary>
        /// <returns> return 0 if afterWards process ok</returns>
        public string[] getExecuteOutput()
        {
            // Throws if execute has never been called, since executeOutput is only created there.
            return executeOutput.ToArray();
        }

        #region helper function
        //[what is disposed?]
        //1. close device port
        //3. set com port object to null lSerialPort = null;. [workaround to prevent exception at the commu appllication if a port is reopen again later]
        private void disposePort()
        {
            try
            {
                if (lSerialPort != null)
                {
                    // Short timeouts keep the discard and close below from blocking on a modem
                    // that has stopped responding.
                    lSerialPort.ReadTimeout = 100; //a small value to ensure dispose is quicker
                    lSerialPort.WriteTimeout = 100;
                    if (lSerialPort.IsOpen)
                    {
                        // Clear all serial buffer
                        lSerialPort.DiscardInBuffer();
                        lSerialPort.DiscardOutBuffer();
                        lSerialPort.Close();

                    }
                    lSerialPort.Dispose();
                }
            }
            catch (Exception e)
            {
                Utility.log(ConsOut.DEBUG, "[disposePort] exception suppressed: " + e.Message);
            }
            finally
            {
                // Runs even if closing threw, so execute sees the port as gone and open will build
                // a new one.
                lSerialPort = null; // Signal to execute() that the port is gone
            }
        }

        /// <summary>
        /// Query all modem related COM port and fill its name into lSerialPortName
        /// </summary>
        /// <returns> return 0 if afterWards process ok</returns>
        private int checkSerialPort()
        {
            // use WMI to get port name due to port name may be CDC 0/1/2 and DPL using QlFirehose.dll COM_NUM which is for QDL.
            int count = 0;
            //[what the hell is this], well, WMI is a way to get your device info in windows
            ManagementObjectSearcher modemSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_POTSModem WHERE ProviderName = \"Sierra Wireless Incorporated\" OR ProviderName = \"Semtech Incorporated\"");
            // If several modems match, the name of the last one is kept, but the count check below
            // rejects the result anyway.
            foreach (ManagementObject modem in modemSearcher.Get())
            {
                lSerialPortName = modem.GetPropertyValue("AttachedTo").ToString();
                Utility.log(ConsOut.DEBUG, "Modem port name : " + lSerialPortName);
                count++;
            }
            // Exactly one matching modem is required; zero or several gives ERR_ENTER.
            if (count != 1 || lSerialPortName.Length == 0)
            {
                Utility.log(ConsOut.NONE, "Can't find modem port");
                return (int)QDLErrCode.ERR_ENTER;
            }
            return (int)QDLErrCode.SUCCESS;
        }

        /// <summary>
        /// Reads all available data from the serial port buffer directly.
        /// </summary>
        private void processAvailableData(SerialPort sp)
        {
            if (sp == null || !sp.IsOpen) return;
            try
            {
                string rawData = sp.ReadExisting();
                processDataInternal(rawData);
            }
            catch (Exception)
            {
                // 讀取過程中端口可能被關閉，忽略即可
            }
        }

        /// <summary>
        /// Called from IOException handler to grab any remaining data before closing the port.
        /// </summary>
        private bool processLastDataBeforeClose()
        {
            try
            {
                // Reads whatever is left after an IOException; any failure, including a null port,
                // returns false.
                string rawData = lSerialPort.ReadExisting();
                if (string.IsNullOrEmpty(rawData)) return false;
                return processDataInternal(rawData);
            }
            catch { return false; }
        }

        /// <summary>
        /// Core data processing logic shared by processAvailableData and processLastDataBeforeClose.
        /// </summary>
        private bool processDataInternal(string rawData)
        {
            if (string.IsNullOrEmpty(rawData)) return false;

            bool found = false;
            rxBuffer.Append(rawData);

            // Split data into lines
            string fullData = rxBuffer.ToString();
            // Splitting on "\r" and "\n" separately turns each "\r\n" into an empty entry; these
            // are dropped by the empty check below.
            string[] lines = fullData.Split(new[] { "\r", "\n" }, StringSplitOptions.None);

            // Check if the data ends with a line ending (meaning all lines are complete)
            bool streamEndsWithEOL = fullData.EndsWith("\r") || fullData.EndsWith("\n");
            // Without a trailing line end the last piece may be incomplete, so it is held back.
            // For example, "OK\r\nER" passes on "OK" and keeps "ER" for the next read.
            if (!streamEndsWithEOL)
            {
                // Last line might be incomplete, keep it in buffer
                rxBuffer.Clear();
                if (lines.Length > 0)
                {
                    rxBuffer.Append(lines[lines.Length - 1]);
                    Array.Resize(ref lines, lines.Length - 1);
                }
            }
            else
            {
                rxBuffer.Clear();
            }

            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();
                if (!string.IsNullOrEmpty(trimmedLine))
                {
                    Utility.log(ConsOut.DEBUG, "serialDataReceivedEventHandler : " + trimmedLine);
                    executeOutput.Add(trimmedLine);

                    // Matching is by prefix, so a line such as "OKAY" also ends the wait; every
                    // line, including the final one, is added to the output.
                    if (trimmedLine.StartsWith("OK") || trimmedLine.StartsWith("ERROR") || trimmedLine.StartsWith("NO CARRIER"))
                    {
                        waitHandle.Set();
                        found = true;
                    }
                }
            }
            return found;
        }
        #endregion
    }
}
