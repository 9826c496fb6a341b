using System;
using System.Diagnostics.CodeAnalysis;

using MbnApi;

namespace flash_download_tool
{
    //DSS API Message Event Sink: 
    //https://learn.microsoft.com/en-us/previous-versions/windows/embedded/ee485040(v=msdn.10)#sinking-the-message-events
    //This is "implementing the IMbnDeviceServicesEvents interface of DSS API"
    public class DeviceServicesEventsSink : IMbnDeviceServicesEvents, IDisposable
    {
        //[no modem ever call this function implementation check here]
        //declaration of the delegate
        //the "delegate" is a container for a function (function declaration?)
        //Callback to be called when open command session is complete.
        //        param name = "deviceService": Device this event came from.
        //        param name = "status": status of the operation.
        //        param name = "requestID": associated request ID.
        private WeakReference<OnOpenCommandSessionCompleteHandler> m_OpenCommandSessionCompleteCallback;
        //[no modem ever call this function implementation check here]
        //Callback to be called when close command session is complete.
        //        param name = "deviceService": Device this event came from.
        //        param name = "status": status of the operation.
        //        param name = "requestID": associated request ID.
        private WeakReference<OnCloseCommandSessionCompleteHandler> m_CloseCommandSessionCompleteCallback;
        //this is the only function we will be using
        //Callback to be called to notify result of modem driver specific query interface call.
        //        param name = "deviceService": Device this event came from.
        //        param name = "status": status of the operation.
        //        param name = "requestID": associated request ID.
        //        param name = "responseID": Response ID. Same as the command ID.
        //        param name = "deviceServiceData": Response data.
        private WeakReference<OnQueryCommandCompleteHandler> m_QueryCommandCompleteCallback;

        //connection point object, we mention it here because we need it in the destructor
        private IConnectionPoint m_ConnectionPoint;
        //cookie, we mention it here because we need it in the destructor
        private uint m_AdviseCookie;

        /// <summary>
        /// Class constructor that also performs the advise
        /// </summary>
        //        param name = "openCommandSessionCompleteCallback": WeakReference to call back when operation completes.
        //        param name = "closeCommandSessionCompleteCallback": WeakReference to call back when operation completes.
        //        param name = "queryCommandCompleteCallback": WeakReference to call back when operation completes.
        //        param name = "connectionPoint": IConnectionPoint for the device services events interface
        public DeviceServicesEventsSink(OnOpenCommandSessionCompleteHandler openCommandSessionCompleteCallback,
            OnCloseCommandSessionCompleteHandler closeCommandSessionCompleteCallback,
            OnQueryCommandCompleteHandler queryCommandCompleteCallback,
            IConnectionPoint connectionPoint)
        {
            // Only weak references are held, so the sink never keeps the handlers alive; the
            // caller must hold its own strong reference to each delegate or callbacks will
            // silently stop once it is collected.
            m_OpenCommandSessionCompleteCallback = new WeakReference<OnOpenCommandSessionCompleteHandler>(openCommandSessionCompleteCallback);
            m_CloseCommandSessionCompleteCallback = new WeakReference<OnCloseCommandSessionCompleteHandler>(closeCommandSessionCompleteCallback);
            m_QueryCommandCompleteCallback = new WeakReference<OnQueryCommandCompleteHandler>(queryCommandCompleteCallback);

            m_ConnectionPoint = connectionPoint;
            // Advise registers this object with the COM source and returns the cookie that Dispose
            // needs to unregister; if Advise throws, the cookie stays zero and Dispose does
            // nothing.
            m_ConnectionPoint.Advise(this, out m_AdviseCookie);
        }
        /// <summary>
        /// Destructor for the class
        /// </summary>
        ~DeviceServicesEventsSink()
        {
            // The finalizer runs Unadvise on the finalizer thread; Dispose does not suppress
            // finalization, so after an explicit Dispose the finalizer still runs but finds a zero
            // cookie and skips.
            Dispose();
        }

        public void Dispose()
        {
            // A zero cookie marks "not advised or already unadvised", which makes Dispose safe to
            // call more than once.
            if (m_AdviseCookie != default(uint))
            {
                m_ConnectionPoint.Unadvise(m_AdviseCookie);
                // The cookie is cleared right after Unadvise so a second Dispose or the finalizer
                // does not unadvise twice.
                m_AdviseCookie = default(uint);
            }
        }

        #region DSS API Message Events: callback function from the DSS API, we fulfil the content in these functions

        /// <summary>
        /// Event sink method for open command session complete.
        /// </summary>
        //        param name = "deviceService": Device this event came from.
        //        param name = "status": Status of the operation.
        //        param name = "requestID": Associated request ID.
        public void OnOpenCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID)
        {
            OnOpenCommandSessionCompleteHandler e;
            // If the handler delegate has been collected the event is dropped without notice.
            if (m_OpenCommandSessionCompleteCallback.TryGetTarget(out e))
            {
                e(deviceService, status, requestID);
            }
        }

        /// <summary>
        /// Event sink method for close command session complete.
        /// </summary>
        //        param name = "deviceService": Device this event came from.
        //        param name = "status": Status of the operation.
        //        param name = "requestID": Associated request ID.
        public void OnCloseCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID)
        {
            OnCloseCommandSessionCompleteHandler e;
            // Same as the open handler: a collected delegate means the event is ignored.
            if (m_CloseCommandSessionCompleteCallback.TryGetTarget(out e))
            {
                e(deviceService, status, requestID);
            }
        }

        /// <summary>
        /// Event sink method for query command complete. THIS IS THE MAIN FUNCTION WE ARE IMPLEMETING
        /// </summary>
        //        param name = "deviceService": Device this event came from.
        //        param name = "status": Status of the operation.
        //        param name = "requestID": Associated request ID.
        public void OnQueryCommandComplete(IMbnDeviceService deviceService, uint responseID, System.Array deviceServiceData, int status, uint requestID)
        {
            OnQueryCommandCompleteHandler e;
            // The response data array is passed through unchanged; a collected handler drops the
            // reply.
            if (m_QueryCommandCompleteCallback.TryGetTarget(out e))
            {
                e(deviceService, responseID, deviceServiceData, status, requestID);
            }
        }
        #endregion

        #region Empty implementation for unused message events does nothing, we do not use them

        /// <summary>
        /// These members must exist to satisfy the COM event interface; each one ignores its event.
        /// </summary>
        public void OnCloseDataSessionComplete(IMbnDeviceService deviceService, int status, uint requestID)
        {
        }
        public void OnEventNotification(IMbnDeviceService deviceService, uint eventID, Array deviceServiceData)
        {
        }
        public void OnInterfaceStateChange(string InterfaceID, MBN_DEVICE_SERVICES_INTERFACE_STATE stateChange)
        {
        }
        public void OnOpenDataSessionComplete(IMbnDeviceService deviceService, int status, uint requestID)
        {
        }
        public void OnQuerySupportedCommandsComplete(IMbnDeviceService deviceService, System.Array commandIDList, int status, uint requestID)
        {
        }
        public void OnReadData(IMbnDeviceService deviceService, Array deviceServiceData)
        {
        }
        public void OnSetCommandComplete(IMbnDeviceService deviceService, uint responseID, Array deviceServiceData, int status, uint requestID)
        {
        }
        public void OnWriteDataComplete(IMbnDeviceService deviceService, int status, uint requestID)
        {
        }
        #endregion
    }
}
