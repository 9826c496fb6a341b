/*
 * Wraps the AtPortManager singleton's port calls as queue steps, so Fdt can find, open and close
 * the AT port between AT-command jobs. Each executeAsync returns the manager's result code
 * unchanged for the caller to check; JobOpenAtPort adds waits and retries around opening.
 */
using System;
using System.Threading.Tasks;

namespace flash_download_tool
{
    public class JobGetAtPort : IJobStrategy
    {
        /// <summary>
        /// Passed through to getPort; createJob sets it to true for the lookup that follows a reset
        /// or flashing.
        /// </summary>
        private readonly bool isAfterReset;

        public JobGetAtPort(bool isAfterReset)
        {
            this.isAfterReset = isAfterReset;
        }

        public string getName()
        {
            return "JobGetAtPort";
        }

        public async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");
            return await AtPortManager.getInstance().getPort(isAfterReset);
        }
    }

    public class JobOpenAtPort : IJobStrategy
    {
        /// <summary>
        /// Opening waits 2000 ms, then tries up to 3 times with 3000 ms between tries, so at most 8
        /// s of waiting. The last try's code is returned; for example, two failures followed by a
        /// success return 0.
        /// </summary>
        private const int AT_OPEN_DELAY_TIME = 2000; // ms
        private const int AT_OPEN_RETRY_COUNT = 3;
        private const int AT_OPEN_RETRY_TIME = 3000; // ms

        public string getName()
        {
            return "JobOpenAtPort";
        }

        public async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            await Task.Delay(AT_OPEN_DELAY_TIME);
            int currentCount = 0;
            int result;
            do
            {
                result = await AtPortManager.getInstance().open();
                currentCount++;
                if ((result != 0) && (currentCount < AT_OPEN_RETRY_COUNT))
                {
                    Utility.log(ConsOut.DEBUG, String.Format("JobOpenAtPort, retry #{0}", currentCount));
                    await Task.Delay(AT_OPEN_RETRY_TIME);
                }
            } while ((result != 0) && (currentCount < AT_OPEN_RETRY_COUNT));
            return result;
        }
    }

    public class JobCloseAtPort : IJobStrategy
    {
        public string getName()
        {
            return "JobCloseAtPort";
        }

        public async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            int result = await AtPortManager.getInstance().close();
            // The pause comes after close and does not change the result returned.
            await Task.Delay(500);

            return result;
        }
    }
}
