using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace flash_download_tool
{
    /// <summary>
    /// Waits for the module in fastboot mode, flashes every image of InputArg.firmware_file_List
    /// to the partition named by the file name without its extension, then reboots the module.
    /// </summary>
    public class JobFastboot : IJobStrategy
    {
        private const int CHECK_TIME = 1000; // ms
        private const int CHECK_COUNT = 60;

        public string getName()
        {
            return "JobFastboot";
        }

        public async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            PortFastboot portFastboot = new PortFastboot();
            int result = portFastboot.init();
            if (result != (int)ExitCode.OK)
            {
                return result;
            }

            // About once a second for up to a minute, a progress dot about every 5 s.
            Utility.logNoLine(ConsOut.ALWAYS, "Searching the fastboot device ");
            int count = 0;
            while ((fdtContext.fastbootSNList = getDevices(await portFastboot.execute("devices"))).Count == 0 && count < CHECK_COUNT)
            {
                count++;
                if (count % 5 == 1)
                {
                    Utility.logNoLine(ConsOut.ALWAYS, ".");
                }
                await Task.Delay(CHECK_TIME);
            }
            if (fdtContext.fastbootSNList.Count == 0)
            {
                Utility.log(ConsOut.ALWAYS, ".failed");
                Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : no fastboot device", RET.FASTBOOT_DEVICE_NOT_EXIST));
                return RET.FASTBOOT_DEVICE_NOT_EXIST;
            }
            Utility.log(ConsOut.ALWAYS, ".OK");

            string serialNumber = fdtContext.fastbootSNList[0];
            foreach (string file in InputArg.firmware_file_List)
            {
                string partition = Path.GetFileNameWithoutExtension(file);
                Utility.log(ConsOut.ALWAYS, String.Format("Downloading {0} to {1}", file, partition));
                string failed = getFailedLine(await portFastboot.execute(String.Format("-s {0} flash {1} \"{2}\"", serialNumber, partition, file)));
                if (failed != null)
                {
                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : fastboot flash {1} {2}", RET.FASTBOOT_COMMAND_FAILED, partition, failed));
                    return RET.FASTBOOT_COMMAND_FAILED;
                }
            }

            Utility.log(ConsOut.ALWAYS, "Rebooting the module");
            string rebootFailed = getFailedLine(await portFastboot.execute("-s " + serialNumber + " reboot"));
            if (rebootFailed != null)
            {
                Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : fastboot reboot {1}", RET.RESET_FAIL, rebootFailed));
                return RET.RESET_FAIL;
            }
            return 0;
        }

        /// <summary>
        /// The serial numbers of the "SERIAL\tfastboot" lines that fastboot devices prints.
        /// </summary>
        private List<string> getDevices(FastbootReturn fastbootReturn)
        {
            List<string> serialNumbers = new List<string>();
            foreach (string line in fastbootReturn.output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Split('\t');
                if (fields.Length >= 2 && fields[1].Trim() == "fastboot")
                {
                    serialNumbers.Add(fields[0].Trim());
                }
            }
            return serialNumbers;
        }

        /// <summary>
        /// Fastboot reports a refused command with a FAILED line, on stderr or stdout; returns that
        /// line, or null when there is none.
        /// </summary>
        private string getFailedLine(FastbootReturn fastbootReturn)
        {
            foreach (string line in (fastbootReturn.err_msg + "\n" + fastbootReturn.output).Split('\r', '\n'))
            {
                int index = line.IndexOf("FAILED");
                if (index >= 0)
                {
                    return line.Substring(index);
                }
            }
            return null;
        }
    }
}
