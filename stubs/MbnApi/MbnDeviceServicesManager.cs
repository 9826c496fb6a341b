// Stand-in for the Windows Mobile Broadband API's COM class MbnApi.MbnDeviceServicesManager. An
// interface in $STUB_DIR/mbn/ offers the device service of its DeviceService= line, whose command
// session is the module's AT channel: the pseudo-terminal of its Channel= line. QueryCommand
// writes the bytes there and hands back what the module answers up to its final result line.
// As the real API does, open, query and close complete later, on another thread, through the
// sinks advised on the IMbnDeviceServicesEvents connection point; when the module is gone the
// status is a failure HRESULT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Stubs;

namespace MbnApi
{
    public class MbnDeviceServicesManager : IMbnDeviceServicesManager, IConnectionPointContainer, IConnectionPoint
    {
        internal const int E_FAIL = unchecked((int)0x80004005);
        internal const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);

        private readonly Dictionary<uint, IMbnDeviceServicesEvents> sinks = new Dictionary<uint, IMbnDeviceServicesEvents>();
        private uint lastCookie;
        private int lastRequestID;

        public IMbnDeviceServicesContext GetDeviceServicesContext(string networkInterfaceID)
        {
            return new MbnDeviceServicesContext(this, networkInterfaceID);
        }

        public void ReservedSlot1()
        {
            throw new NotSupportedException();
        }

        public void ReservedSlot2()
        {
            throw new NotSupportedException();
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(IMbnDeviceServicesEvents).GUID)
            {
                throw new COMException("No connection point for " + riid, CONNECT_E_NOCONNECTION);
            }
            ppCP = this;
        }

        public void Advise(object pUnkSink, out uint pdwCookie)
        {
            lock (sinks)
            {
                pdwCookie = ++lastCookie;
                sinks[pdwCookie] = (IMbnDeviceServicesEvents)pUnkSink;
            }
        }

        public void Unadvise(uint dwCookie)
        {
            lock (sinks)
            {
                sinks.Remove(dwCookie);
            }
        }

        /// <summary>
        /// The interface's file; a missing one means the module is gone.
        /// </summary>
        internal static string interfaceFile(string interfaceID)
        {
            return StubFolder.path("mbn", interfaceID);
        }

        /// <summary>
        /// Runs a request on another thread and reports its status to every advised sink; returns
        /// the request ID at once. An exception in the request is a failure status.
        /// </summary>
        internal uint request(Func<int> work, Action<IMbnDeviceServicesEvents, int, uint> report)
        {
            uint requestID = (uint)Interlocked.Increment(ref lastRequestID);
            Task.Run(() =>
            {
                int status;
                try
                {
                    status = work();
                }
                catch (Exception)
                {
                    status = E_FAIL;
                }
                IMbnDeviceServicesEvents[] advised;
                lock (sinks)
                {
                    advised = sinks.Values.ToArray();
                }
                foreach (IMbnDeviceServicesEvents sink in advised)
                {
                    report(sink, status, requestID);
                }
            });
            return requestID;
        }
    }

    internal class MbnDeviceServicesContext : IMbnDeviceServicesContext
    {
        private readonly MbnDeviceServicesManager manager;
        private readonly string interfaceID;

        public MbnDeviceServicesContext(MbnDeviceServicesManager manager, string interfaceID)
        {
            if (!File.Exists(MbnDeviceServicesManager.interfaceFile(interfaceID)))
            {
                throw new COMException("Unknown interface " + interfaceID, MbnDeviceServicesManager.E_INVALIDARG);
            }
            this.manager = manager;
            this.interfaceID = interfaceID;
        }

        public void ReservedSlot1()
        {
            throw new NotSupportedException();
        }

        public IMbnDeviceService GetDeviceService(string DeviceServiceID)
        {
            Dictionary<string, string> properties = StubFolder.readProperties(MbnDeviceServicesManager.interfaceFile(interfaceID));
            if (!properties.TryGetValue("DeviceService", out string deviceService)
                || !string.Equals(deviceService, DeviceServiceID, StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("Unknown device service " + DeviceServiceID, MbnDeviceServicesManager.E_INVALIDARG);
            }
            return new MbnDeviceService(manager, interfaceID, properties["Channel"]);
        }
    }

    internal class MbnDeviceService : IMbnDeviceService
    {
        private static readonly string[] FINAL_RESULTS = { "OK", "ERROR", "+CME ERROR", "+CMS ERROR", "NO CARRIER" };

        private readonly MbnDeviceServicesManager manager;
        private readonly string interfaceID;
        private readonly string channel;
        private FileStream session;

        public MbnDeviceService(MbnDeviceServicesManager manager, string interfaceID, string channel)
        {
            this.manager = manager;
            this.interfaceID = interfaceID;
            this.channel = channel;
        }

        public int IsCommandSessionOpen
        {
            get { return session != null ? 1 : 0; }
        }

        public void OpenCommandSession(out uint requestID)
        {
            requestID = manager.request(() =>
            {
                session = new FileStream(channel, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                return 0;
            }, (sink, status, id) => sink.OnOpenCommandSessionComplete(this, status, id));
        }

        public void CloseCommandSession(out uint requestID)
        {
            requestID = manager.request(() =>
            {
                FileStream closing = session;
                session = null;
                closing?.Dispose();
                return File.Exists(MbnDeviceServicesManager.interfaceFile(interfaceID)) ? 0 : MbnDeviceServicesManager.E_FAIL;
            }, (sink, status, id) => sink.OnCloseCommandSessionComplete(this, status, id));
        }

        public void QueryCommand(uint commandID, Array deviceServiceData, out uint requestID)
        {
            byte[] response = null;
            requestID = manager.request(() =>
            {
                response = exchange((byte[])deviceServiceData);
                return 0;
            }, (sink, status, id) => sink.OnQueryCommandComplete(this, commandID, response, status, id));
        }

        /// <summary>
        /// Writes the command and reads the module's answer up to its final result line; the
        /// channel closing first is an IOException.
        /// </summary>
        private byte[] exchange(byte[] command)
        {
            session.Write(command, 0, command.Length);
            session.Flush();

            var answer = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (!hasFinalResult(Encoding.ASCII.GetString(answer.ToArray())))
            {
                int read = session.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    throw new IOException("The AT channel closed");
                }
                answer.Write(buffer, 0, read);
            }
            return answer.ToArray();
        }

        private static bool hasFinalResult(string answer)
        {
            // Only complete lines count: the text after the last line end may still grow.
            string[] lines = answer.Split('\n');
            return lines.Take(lines.Length - 1).Any(line => FINAL_RESULTS.Any(line.Trim().StartsWith));
        }

        public void ReservedSlot1()
        {
            throw new NotSupportedException();
        }

        public void ReservedSlot2()
        {
            throw new NotSupportedException();
        }

        public void ReservedSlot3()
        {
            throw new NotSupportedException();
        }

        public void ReservedSlot4()
        {
            throw new NotSupportedException();
        }

        public void ReservedSlot5()
        {
            throw new NotSupportedException();
        }

        public void ReservedSlot6()
        {
            throw new NotSupportedException();
        }

        public void ReservedSlot7()
        {
            throw new NotSupportedException();
        }
    }
}
