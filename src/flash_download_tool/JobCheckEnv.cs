using System;
using System.Threading.Tasks;

namespace flash_download_tool
{
    /// <summary>
    /// First job of every run: fastboot must be installed before the module is touched.
    /// </summary>
    public class JobCheckEnv : IJobStrategy
    {
        public string getName()
        {
            return "JobCheckEnv";
        }

        public Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            // init() prints its own error and returns ERR_NO_FASTBOOT when fastboot is missing.
            return Task.FromResult(new PortFastboot().init());
        }
    }
}
