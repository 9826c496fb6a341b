/*
 * Sends AT-style commands to the module through the Windows Mobile Broadband device-service COM
 * API. check scans the interfaces for ready devices whose model matches a prefix and records their
 * IDs. open attaches an event sink and opens a command session on the first recorded ID. execute
 * sends a command as ASCII text followed by CRLF, and close ends the session and releases the
 * managers. Each request is asynchronous: the caller resets an AutoResetEvent, issues the request,
 * and blocks up to 15 s until a completion callback sets the event. isMbimErrorStatus and
 * executeOutput carry the callback's result back to the caller. Calls are expected in the order
 * init, check, open, execute, close.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace flash_download_tool
{
    public class PortMbim : IPortStrategy<int>
    {
        /// <summary>
        /// Longest wait, in ms, for each completion callback before the request counts as failed.
        /// </summary>
        const int MBIM_RESPONSE_TIMEOUT = 15 * 1000;  // ms
        /// <summary>
        /// Device service ID passed to GetDeviceService; MBIM_COMMAND_ID selects the command within
        /// that service for each query.
        /// </summary>
        const string MBIM_SERVICE_ID = "{6427015F-579D-48F5-8C54-F43E23248078}";
        const uint MBIM_COMMAND_ID = 1;

        /// <summary>
        /// Filled by check and read by open, which uses the first entry only.
        /// </summary>
        List<string> mbnInterfaceIDList = new List<string>();

        MbnApi.IMbnInterfaceManager m_MbnInterfaceManager;
        MbnApi.IMbnDeviceServicesManager m_MbnDeviceServicesManager;
        MbnApi.IMbnDeviceService m_MbnDeviceService;
        DeviceServicesEventsSink m_DeviceServicesEventsSink;
        OnOpenCommandSessionCompleteHandler m_OnOpenCommandSessionCompleteEventDelegate;
        OnCloseCommandSessionCompleteHandler m_OnCloseCommandSessionCompleteEventDelegate;
        OnQueryCommandCompleteHandler m_OnQueryCommandCompleteEventDelegate;
        /// <summary>
        /// Shared by the thread that issues a request and the completion callbacks; each callback
        /// sets it once to release the waiting call.
        /// </summary>
        AutoResetEvent autoReset = new AutoResetEvent(false);
        /// <summary>
        /// Set by the open and query callbacks when the status is not ExitCode.OK; read after the
        /// wait returns.
        /// </summary>
        bool isMbimErrorStatus;
        /// <summary>
        /// Lines of the last query response. It is null while a query is pending, after a failed
        /// query, or when the response text was empty.
        /// </summary>
        string[] executeOutput;

        /// <summary>
        /// Creates the interface manager only when none exists, so repeated polls reuse it and init
        /// after close() builds a new one.
        /// </summary>
        public int init()
        {
            Utility.log(ConsOut.DEBUG, "PortMbim init()");
            if (m_MbnInterfaceManager == null)
            {
                m_MbnInterfaceManager = new MbnApi.MbnInterfaceManager();
            }

            return (int)ExitCode.OK;
        }

        /// <summary>
        /// A scan with scanDownloadableDevice true fills mbnInterfaceIDList with the matching
        /// interface IDs of this call. open() relies on that list.
        /// </summary>
        public int check() {
            // Cleared first so an ID from an earlier scan is not opened after the device
            // re-enumerates.
            mbnInterfaceIDList.Clear();
            if (getMbimDeviceCount(true) == 0)
            {
                return (int)ExitCode.ERR_MBIM_DEV;
            }

            return (int)ExitCode.OK;
        }

        public async Task<int> open() {

            // The sink must be connected before any session request, or the completion callback
            // could not reach this object.
            initDeviceServices();

            uint reqID;
            // Only the first ID is tried: success breaks out and any error returns. With an empty
            // list the loop does not run, and OK is returned with m_MbnDeviceService left as it
            // was.
            foreach (string mbnID in mbnInterfaceIDList)
            {
                MbnApi.IMbnDeviceServicesContext ctx = null;
                Utility.log(ConsOut.DEBUG, "mbnID " + mbnID);

                try
                {
                    ctx = m_MbnDeviceServicesManager.GetDeviceServicesContext(mbnID);                    
                    m_MbnDeviceService = ctx.GetDeviceService(MBIM_SERVICE_ID);
                }
                catch (Exception ex)
                {
                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : MBIM GetDeviceService() exception = {1}", ExitCode.ERR_OPEN_PORT, ex.Message));
                    return (int)ExitCode.ERR_OPEN_PORT;
                }

                // A session that is already open is reused without a new request or wait.
                if (m_MbnDeviceService.IsCommandSessionOpen == 0)
                {
                    try
                    {
                        Utility.log(ConsOut.DEBUG, "MBIM call OpenCommandSession()");
                        // The flag and the event are cleared before the request so a late
                        // callback of a timed-out request cannot complete this one.
                        isMbimErrorStatus = false;
                        autoReset.Reset();
                        m_MbnDeviceService.OpenCommandSession(out reqID);
                        Utility.log(ConsOut.DEBUG, String.Format("OpenCommandSession(), reqId = {0}", reqID));
                    }
                    catch (Exception ex)
                    {
                        Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : MBIM OpenCommandSession() exception = {1}", ExitCode.ERR_OPEN_PORT, ex.Message));
                        return (int)ExitCode.ERR_OPEN_PORT;
                    }

                    // WaitOne blocks the calling thread for up to 15 s; apart from the zero delay
                    // at the end, this method runs synchronously.
                    if (autoReset.WaitOne(MBIM_RESPONSE_TIMEOUT) == false)
                    {
                        Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : MBIM Device Service Open Command Session timeout", ExitCode.ERR_OPEN_PORT));
                        return (int)ExitCode.ERR_OPEN_PORT;
                    }

                    if (isMbimErrorStatus)
                    {
                        Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : MBIM Device Service Open Command Session error", ExitCode.ERR_OPEN_PORT));
                        return (int)ExitCode.ERR_OPEN_PORT;
                    }
                }

                Utility.log(ConsOut.DEBUG, "MBIM OpenCommandSession done");
                break;
            }

            await Task.Delay(0);
            return (int)ExitCode.OK;
        }

        public async Task<int> execute(string executeString) 
        {
            // Null or empty input is rejected before anything is sent.
            if (executeString == null || executeString.Length == 0)
            {
                Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : execute() input string fail", ExitCode.ERR_EXECUTE));
                return (int)ExitCode.ERR_EXECUTE;
            }

            // With no device service (open not run, or close already done), nothing is sent and OK
            // is returned.
            if (m_MbnDeviceService != null)
            {
                uint requestId;
                // Example: "AT" goes out as the four ASCII bytes A, T, CR, LF.
                byte[] bAtCommand = Encoding.ASCII.GetBytes(executeString + "\r\n");
                try
                {
                    Utility.log(ConsOut.DEBUG, "MBIM call QueryCommand()");
                    isMbimErrorStatus = false;
                    autoReset.Reset();
                    // Cleared so that a failed or empty reply leaves null here instead of the
                    // previous command's lines.
                    executeOutput = null;
                    m_MbnDeviceService.QueryCommand(MBIM_COMMAND_ID, bAtCommand, out requestId);
                }
                catch (Exception ex)
                {
                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : MBIM QueryCommand() exception = {1}", ExitCode.ERR_WRITE_PORT, ex.Message));
                    return (int)ExitCode.ERR_WRITE_PORT;
                }

                if (autoReset.WaitOne(MBIM_RESPONSE_TIMEOUT) == false)
                {
                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : MBIM Device Service Query Command timeout", ExitCode.ERR_WRITE_PORT));
                    return (int)ExitCode.ERR_WRITE_PORT;
                }

                // A failure to send or a timeout gives ERR_WRITE_PORT, while an error status
                // reported by the device gives ERR_READ_PORT.
                if (isMbimErrorStatus)
                {
                    Utility.log(ConsOut.DEBUG, String.Format("Error {0} : MBIM Device Service Query Command error", ExitCode.ERR_READ_PORT));
                    return (int)ExitCode.ERR_READ_PORT;
                }

                Utility.log(ConsOut.DEBUG, "MBIM execute() done");
            }

            await Task.Delay(0);
            return (int)ExitCode.OK;
        }

        public async Task<int> close() 
        {
            if (m_MbnDeviceService != null)
            {
                try
                {
                    Utility.log(ConsOut.DEBUG, "MBIM call CloseCommandSession()");
                    uint reqID;
                    m_MbnDeviceService.CloseCommandSession(out reqID);
                    Utility.log(ConsOut.DEBUG, String.Format("CloseCommandSession(), reqId = {0}", reqID));
                }
                catch (Exception ex)
                {
                    Utility.log(ConsOut.DEBUG, String.Format("\nError {0} : MBIM CloseCommandSession() exception = ${1}", ExitCode.ERR_CLOSE_PORT, ex.Message));
                    return (int)ExitCode.ERR_CLOSE_PORT;
                }

                // On timeout it returns before clear(), so the managers and the sink stay in
                // place.
                if (autoReset.WaitOne(MBIM_RESPONSE_TIMEOUT) == false)
                {
                    Utility.log(ConsOut.DEBUG, String.Format("\nError {0} : MBIM Device Service Close Command Session timeout", ExitCode.ERR_CLOSE_PORT));
                    return (int)ExitCode.ERR_CLOSE_PORT;
                }

                m_MbnDeviceService = null;
                Utility.log(ConsOut.DEBUG, "MBIM CloseCommandSession done");
            }

            // clear() runs even when no service was open, so close also undoes init and
            // initDeviceServices.
            clear();
            await Task.Delay(0);
            return (int)ExitCode.OK;
        }

        public string[] getExecuteOutput()
        {
            return executeOutput;
        }

        /// <summary>
        /// Counts the interfaces whose ready state is usable and whose model starts with the
        /// prefix; when scanDownloadableDevice is true it also records their IDs. An exception from
        /// GetInterfaces counts as zero devices, so the caller keeps polling.
        /// </summary>
        private int getMbimDeviceCount(bool scanDownloadableDevice)
        {
            int iDeviceCount = 0;
            Array interfaceList;

            try
            {
                interfaceList = m_MbnInterfaceManager.GetInterfaces();
            }
            catch (Exception ex)
            {
                Utility.log(ConsOut.NONE, "[getMbimDeviceCount] GetInterfaces() exception = " + ex.Message);
                return 0;
            }

            if (interfaceList != null && interfaceList.Length > 0)
            {
                Utility.log(ConsOut.DEBUG, String.Format("[getMbimDeviceCount] interface count = {0}", interfaceList.Length));
                foreach (MbnApi.IMbnInterface mbnInterface in interfaceList)
                {
                    MbnApi.MBN_READY_STATE eState = mbnInterface.GetReadyState();  // check READY_STATE is NOT_ACTIVATED 
                    Utility.log(ConsOut.DEBUG, "[getMbimDeviceCount] GetReadyState() = " + eState.ToString());
                    // Interfaces that are off, failed or not activated are skipped; any other
                    // state goes on to the model check.
                    switch (eState)
                    {
                        case MbnApi.MBN_READY_STATE.MBN_READY_STATE_OFF:
                        case MbnApi.MBN_READY_STATE.MBN_READY_STATE_FAILURE:
                        case MbnApi.MBN_READY_STATE.MBN_READY_STATE_NOT_ACTIVATED:
                            Utility.log(ConsOut.DEBUG, "[getMbimDeviceCount] device not ready, state = " + eState.ToString());
                            continue;
                        default:
                            break;
                    }

                    string model = mbnInterface.GetInterfaceCapability().model;
                    if (!String.IsNullOrEmpty(model))
                    {
                        Utility.log(ConsOut.DEBUG, "[getMbimDeviceCount] model = " + model);
                        // A prefix match, so any model string beginning with this text counts,
                        // whatever follows it.
                        if (model.StartsWith("Sierra Wireless EM869"))
                        {
                            if (scanDownloadableDevice)
                            {
                                mbnInterfaceIDList.Add(mbnInterface.InterfaceID);
                            }

                            iDeviceCount++;
                        }
                    }
                    else
                    {
                        Utility.log(ConsOut.DEBUG, "[getMbimDeviceCount] model is empty");
                    }
                }

                Utility.log(ConsOut.DEBUG, String.Format("[getMbimDeviceCount] return count = {0}", iDeviceCount));
                return iDeviceCount;
            }

            Utility.log(ConsOut.DEBUG, "[getMbimDeviceCount] m_MbnInterfaces NULL or length zero , return 0");
            return 0;
        }

        /// <summary>
        /// Builds the services manager and the event sink once each, and the sink joins the three
        /// handlers to the manager's connection point. Holding the delegates in fields keeps them
        /// reachable for as long as the sink is.
        /// </summary>
        private void initDeviceServices()
        {
            if (m_MbnDeviceServicesManager == null)
            {
                m_MbnDeviceServicesManager = new MbnApi.MbnDeviceServicesManager();
            }

            if (m_DeviceServicesEventsSink == null)
            {
                m_OnOpenCommandSessionCompleteEventDelegate = new OnOpenCommandSessionCompleteHandler(ProcessOnOpenCommandSessionComplete);
                m_OnCloseCommandSessionCompleteEventDelegate = new OnCloseCommandSessionCompleteHandler(ProcessOnCloseCommandSessionComplete);
                m_OnQueryCommandCompleteEventDelegate = new OnQueryCommandCompleteHandler(ProcessOnQueryCommandComplete);
                m_DeviceServicesEventsSink = new DeviceServicesEventsSink(m_OnOpenCommandSessionCompleteEventDelegate, m_OnCloseCommandSessionCompleteEventDelegate, m_OnQueryCommandCompleteEventDelegate, GetMbnDeviceServicesEventsConnectionPoint());
            }
        }

        /// <summary>
        /// Releases the managers and the sink so that the next init and open build new ones.
        /// </summary>
        private void clear() {
            m_MbnInterfaceManager = null;
            m_MbnDeviceServicesManager = null;
            // No sink exists before open() or after an earlier close().
            if (m_DeviceServicesEventsSink != null)
            {
                m_DeviceServicesEventsSink.Dispose();
            }
            m_DeviceServicesEventsSink = null;
            m_OnOpenCommandSessionCompleteEventDelegate = null;
            m_OnCloseCommandSessionCompleteEventDelegate = null;
            m_OnQueryCommandCompleteEventDelegate = null;
        }

        /// <summary>
        /// Looks up the connection point for the device-services event interface, found by its GUID
        /// on the manager's COM connection-point container.
        /// </summary>
        private MbnApi.IConnectionPoint GetMbnDeviceServicesEventsConnectionPoint()
        {
            MbnApi.IConnectionPointContainer connectionPointContainer = m_MbnDeviceServicesManager as MbnApi.IConnectionPointContainer;
            Guid deviceServicesEventsGuid = typeof(MbnApi.IMbnDeviceServicesEvents).GUID;
            MbnApi.IConnectionPoint connectionPoint;
            connectionPointContainer.FindConnectionPoint(ref deviceServicesEventsGuid, out connectionPoint);
            return connectionPoint;
        }


        /// <summary>
        /// Any status other than ExitCode.OK (compared as an integer) is recorded as an error, and
        /// then the waiting open() is released.
        /// </summary>
        private void ProcessOnOpenCommandSessionComplete(MbnApi.IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            Utility.log(ConsOut.DEBUG, String.Format("[ProcessOnOpenCommandSessionComplete] status: {0}(0x{1:X}), requestId: {2}", status, status, requestId));
            if (status != (int)ExitCode.OK)
            {
                isMbimErrorStatus = true;
            }

            autoReset.Set();
        }

        private void ProcessOnCloseCommandSessionComplete(MbnApi.IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            // The status is only logged; close() waits for this signal but does not look at the
            // result.
            Utility.log(ConsOut.DEBUG, String.Format("[ProcessOnCloseCommandSessionComplete] status: {0}(0x{1:X}), requestId: {2}", status, status, requestId));
            autoReset.Set();
        }

        private void ProcessOnQueryCommandComplete(MbnApi.IMbnDeviceService mbnDeviceService, uint responseId, Array deviceServiceData, int status, uint requestId)
        {
            Utility.log(ConsOut.DEBUG, String.Format("[ProcessOnQueryCommandComplete] responseId: {0}, status: {1}(0x{2:X}), requestId: {3}", responseId, status, status, requestId));
            if (status != (int)ExitCode.OK)
            {
                isMbimErrorStatus = true;
            }
            else
            {
                // The response is read as NUL-terminated text. For example, the bytes O, K, CR,
                // LF, 0, 0 give "OK\r\n", and with no zero byte the whole array is used.
                int iEndAt = Array.IndexOf(deviceServiceData, (Byte)0);
                iEndAt = iEndAt >= 0 ? iEndAt : deviceServiceData.Length;
                string strReturn = "";
                try
                {
                    // The cast expects a byte array. If decoding fails, the event is still set and
                    // executeOutput stays null, so execute returns OK with no output.
                    strReturn = Encoding.ASCII.GetString((byte[])deviceServiceData, 0, iEndAt);

                }
                catch (Exception ex)
                {
                    Utility.log(ConsOut.DEBUG, "[ProcessOnQueryCommandComplete] GetString() exception = " + ex.Message);
                    autoReset.Set();
                    return;
                }

                // Empty text leaves executeOutput null but still releases the waiting execute().
                if (strReturn.Length == 0)
                {
                    Utility.log(ConsOut.DEBUG, "[ProcessOnQueryCommandComplete] get string length 0");
                    autoReset.Set();
                    return;
                }

                // Split on Environment.NewLine keeping empty entries. For example, "OK\r\n" gives
                // two entries, "OK" and "", on Windows.
                executeOutput = strReturn.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.None);
                foreach (string str in executeOutput)
                {
                    Utility.log(ConsOut.DEBUG, "[ProcessOnQueryCommandComplete] : " + str);
                }
            }

            autoReset.Set();
        }
    }
}
