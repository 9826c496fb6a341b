using System;
using System.Threading.Tasks;

namespace flash_download_tool
{
    /// <summary>
    /// Queued after JobAtReset: waits out the module's restart, continuing its "Module
    /// Rebooting" line with dots, so the next port search does not find the port that is going
    /// away.
    /// </summary>
    public class JobWaitReset : IJobStrategy
    {
        private const int WAIT_RESET_COUNT = 10;
        private const int WAIT_RESET_TIME = 1000; // ms

        public string getName()
        {
            return "JobWaitReset";
        }

        public async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            for (int count = 0; count < WAIT_RESET_COUNT; count++)
            {
                await Task.Delay(WAIT_RESET_TIME);
                Utility.logNoLine(ConsOut.ALWAYS, ".");
            }
            Utility.log(ConsOut.ALWAYS, "");
            return 0;
        }
    }
}
