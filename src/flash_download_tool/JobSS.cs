using System;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace flash_download_tool
{
    /// <summary>
    /// Sets USB selective suspend of one of the module's drivers: the DWORD
    /// SelectiveSuspendEnabled under the driver's service key, 1 to enable, 0 to disable.
    /// </summary>
    public abstract class SelectiveSuspendJobBase : IJobStrategy
    {
        private const string SERVICES_KEY = @"SYSTEM\CurrentControlSet\Services\";
        private const string SELECTIVE_SUSPEND_VALUE = "SelectiveSuspendEnabled";

        private readonly string serviceName;
        private readonly bool isEnable;

        protected SelectiveSuspendJobBase(string serviceName, bool isEnable)
        {
            this.serviceName = serviceName;
            this.isEnable = isEnable;
        }

        public abstract string getName();

        /// <summary>
        /// A registry error is logged and returned as GET_DEVICE_REG_PROPERTY_FAIL.
        /// </summary>
        public Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");
            string keyName = SERVICES_KEY + serviceName;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
                {
                    key.SetValue(SELECTIVE_SUSPEND_VALUE, isEnable ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : set {1}\\{2} exception = {3}", RET.GET_DEVICE_REG_PROPERTY_FAIL, keyName, SELECTIVE_SUSPEND_VALUE, ex.Message));
                return Task.FromResult(RET.GET_DEVICE_REG_PROPERTY_FAIL);
            }

            Utility.log(ConsOut.DEBUG, String.Format("{0}\\{1} = {2}", keyName, SELECTIVE_SUSPEND_VALUE, isEnable ? 1 : 0));
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// The serial AT port's driver: usbser, Windows' own USB serial class driver.
    /// </summary>
    public class JobSSSerial : SelectiveSuspendJobBase
    {
        public JobSSSerial(bool isEnable) : base("usbser", isEnable)
        {
        }

        public override string getName()
        {
            return "JobSSSerial";
        }
    }

    /// <summary>
    /// The MBIM driver: wmbclass, Windows' own mobile broadband class driver.
    /// </summary>
    public class JobSSMbim : SelectiveSuspendJobBase
    {
        public JobSSMbim(bool isEnable) : base("wmbclass", isEnable)
        {
        }

        public override string getName()
        {
            return "JobSSMbim";
        }
    }
}
