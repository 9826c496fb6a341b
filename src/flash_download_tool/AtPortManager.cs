/*
 * Finds the module's command port by trying an MBIM device-service channel first and a serial port
 * second, and keeps whichever answers. That port is then used by open, execute, close and
 * getExecuteOutput. getInstance returns one shared manager, which holds the chosen port and a
 * flag. Once an MBIM search fails, the flag makes later searches go straight to the serial port.
 * open runs the search itself when no port is held, but execute needs a port already chosen by
 * open or getPort. close drops the port, so the next open searches again.
 */
using System;
using System.Threading.Tasks;

namespace flash_download_tool
{
    public class AtPortManager
    {
        /// <summary>
        /// Pause in ms between two polls of check(). The counts below are numbers of polls, so 15
        /// polls wait about 15 s and 240 polls about 4 minutes.
        /// </summary>
        const int CHECK_TIME = 1000;
        const int CHECK_COUNT_DEFAULT = 15;
        const int CHECK_COUNT_AFTER_RESET = 240;

        /// <summary>
        /// Created on the first getInstance call and returned by every later call.
        /// </summary>
        private static AtPortManager _instance;
        private IPortStrategy<int> currentPort;
        /// <summary>
        /// Set when an MBIM search fails and never cleared in this class, so it lasts for the rest
        /// of the process.
        /// </summary>
        private bool skipMbimPort;

        private AtPortManager()
        {
        }

        /// <summary>
        /// Lazily creates the single manager; there is no lock around the null check.
        /// </summary>
        public static AtPortManager getInstance()
        {
            if (_instance == null)
            {
                _instance = new AtPortManager();
            }
            return _instance;
        }

        /// <summary>
        /// Tries the candidates in order and stops at the first whose check() returns OK within its
        /// poll budget, storing it in currentPort. If every candidate fails or is skipped, it
        /// returns ERR_NO_MODULE.
        /// </summary>
        public async Task<int> getPort(bool isAfterReset = true) {
            Utility.log(ConsOut.DEBUG, String.Format("AtPortManager, getPort({0})", isAfterReset));
            if (isAfterReset)
            {
                await Task.Delay(2 * 1000);  // delay to wait module ready
            }
            // New port objects are built on every call, so no state from an earlier search carries
            // over.
            IPortStrategy<int>[] tempPort = { new PortMbim(), new PortSerial()};

            for (var portIdx = 0; portIdx < tempPort.Length; portIdx++)
            {
                // after reset, skip search MBIM port to speed up
                if (skipMbimPort && (tempPort[portIdx] is PortMbim))
                    continue;

                // The init result is only logged; polling goes ahead whatever init returned.
                int result = tempPort[portIdx].init();
                Utility.log(ConsOut.DEBUG, String.Format("port.init(), result = {0}", result));

                if (tempPort[portIdx] is PortMbim) {
                    Utility.logNoLine(ConsOut.ALWAYS, "Searching the MBIM port ");
                }
                else if (tempPort[portIdx] is PortSerial){
                    Utility.logNoLine(ConsOut.ALWAYS, "Searching the COM port ");
                }

                // Budget example: after a reset with MBIM not skipped, MBIM gets 240 polls and
                // serial gets 15; without a reset, both get 15.
                int count_max = CHECK_COUNT_DEFAULT;
                if (portIdx == 0 && isAfterReset)  // first scaning after reset
                {
                    count_max = CHECK_COUNT_AFTER_RESET;
                }

                // When MBIM is skipped, serial sits at index 1, so the rule above misses it; this
                // gives it the long budget after a reset instead.
                if (isAfterReset && skipMbimPort && (tempPort[portIdx] is PortSerial))
                {
                    count_max = CHECK_COUNT_AFTER_RESET;
                }

                int count = 0;
                // check() runs before the count test, so a port gets up to count_max + 1 checks
                // with count_max pauses between them, and result always holds the last check's
                // code.
                while ((result = tempPort[portIdx].check()) != (int)ExitCode.OK && count < count_max) 
                {
                    count++;
                    // Prints one dot on polls 1, 6, 11 and so on, which is about one dot every
                    // five seconds.
                    if (count % 5 == 1) {
                        Utility.logNoLine(ConsOut.ALWAYS, ".");
                    }
                    await Task.Delay(CHECK_TIME);
                }
                if (result == (int)ExitCode.OK) {
                    Utility.log(ConsOut.ALWAYS, ".OK");
                } else {
                    Utility.log(ConsOut.ALWAYS, ".failed");
                }

                if (result == (int)ExitCode.OK)
                {
                    Utility.log(ConsOut.DEBUG, String.Format("port.getPort(), count = {0}", count));
                    currentPort = tempPort[portIdx];
                    // Short pause after a port is found, before the caller goes on to use it.
                    await Task.Delay(500);
                    return (int)ExitCode.OK;
                }
                else
                {     
                    if (tempPort[portIdx] is PortMbim)
                    {
                        // Lets the next search, such as the one after a reset, go straight to the
                        // serial port.
                        skipMbimPort = true;
                    }
                }
            }

            // Reached only when no candidate passed its check.
            Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : no module available", ExitCode.ERR_NO_MODULE));
            return (int)ExitCode.ERR_NO_MODULE;
        }

        public async Task<int> open() 
        { 
            // A lazy search uses the default isAfterReset = true, so it includes the 2 s start
            // delay and the long first budget.
            if (currentPort == null)
            {
                int result = await getPort();
                if (result != (int)ExitCode.OK)
                {
                    return result;
                }
            }

            int openResult = await currentPort.open();
            Utility.log(ConsOut.DEBUG, String.Format("AtPortManager, open(), result = {0}", openResult));
            return openResult;
        }

        public async Task<int> execute(string executeString) 
        {
            Utility.log(ConsOut.DEBUG, "AtPortManager, execute(" + executeString + ")");
            // Needs currentPort to have been set by an earlier successful getPort or open.
            int result = await currentPort.execute(executeString);
            Utility.log(ConsOut.DEBUG, String.Format("AtPortManager, execute(), result = {0}", result));
            return result;
        }

        public async Task<int> close() 
        { 
            if (currentPort != null)
            {
                int result = await currentPort.close();
                Utility.log(ConsOut.DEBUG, String.Format("AtPortManager, close(), result = {0}", result));
                // Cleared whatever close returned, so the next open starts a fresh search.
                currentPort = null;
                await Task.Delay(500);
            }

            return (int)ExitCode.OK;
        }

        /// <summary>
        /// Picks the output of whichever concrete port is held. Returns null when no port is held
        /// or the port has no output stored.
        /// </summary>
        public string[] getExecuteOutput()
        {
            string[] executeOutput = null;
            PortMbim portMbim = currentPort as PortMbim;
            if (portMbim != null)
            {
                executeOutput = portMbim.getExecuteOutput();
            }

            PortSerial portSerial = currentPort as PortSerial;
            if (portSerial != null)
            {
                executeOutput = portSerial.getExecuteOutput();
            }

            return executeOutput;
        }
    }
}
