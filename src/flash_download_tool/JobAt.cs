/*
 * Implements the AT-command steps of a flashing run on top of one shared retry loop. Each job's
 * executeAsync chooses a command and, optionally, a parser callback, then calls executeAtCmd in
 * AtCmdJobBase. That method sends the command through the AtPortManager singleton, requires an OK
 * line, and lets the callback ask for a retry or fail the step. Parsers that need the run context
 * keep it in a field set in executeAsync, because the callback receives only the output lines.
 * JobAtGpio carries a value from its backup instance to its restore instance through a static
 * property, and JobAtGetOemPriInfo writes a result that JobAtPriId and Fdt.main read.
 */
using System;
using System.Threading.Tasks;

namespace flash_download_tool
{
    public class JobAtBootHold : AtCmdJobBase
    {
        public override string getName()
        {
            return "JobAtBootHold";
        }

        public override async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            return await executeAtCmd(AtCmd.AT_BOOTHOLD);
        }
    }

    public class JobAte : AtCmdJobBase
    {
        public override string getName()
        {
            return "JobAte";
        }

        public override async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            return await executeAtCmd(AtCmd.ATE);
        }
    }

    public class JobAti : AtCmdJobBase
    {
        /// <summary>
        /// Set in executeAsync before the command runs, so checkAtiOutput can reach the context
        /// even though the callback gets only the output lines.
        /// </summary>
        private FdtContext? lFdtContext;

        public override string getName()
        {
            return "JobAti";
        }

        public override async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            lFdtContext = fdtContext;
            return await executeAtCmd(AtCmd.ATI, checkAtiOutput);
        }

        /// <summary>
        /// Rejects any Model line whose model name is not one of the two accepted names; other
        /// lines are ignored. The Model and Revision banner is printed only on the first ATI of a
        /// run and never in fastbootDownload mode. isFirstAti is then cleared, so the ATI after a
        /// reset only rechecks the model. UNSUPPORTED_DEVICE_MODEL is returned by executeAtCmd
        /// unchanged, without a retry.
        /// </summary>
        private int checkAtiOutput(string[] output)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".checkAtiOutput()");
            foreach (string line in output)
            {
                if (line.StartsWith("Model"))
                {
                    if (lFdtContext!.isFirstAti && (InputArg.fastbootDownload == false))
                    {
                        Utility.log(ConsOut.ALWAYS, "\nModule Information\n" + line);
                    }
                    // Takes the second whitespace-separated token: a line "Model: X" gives "X".
                    var modelName = line.Split()[1];
                    Utility.log(ConsOut.DEBUG, "modelName = " + modelName);
                    if ((modelName != "EM8690") && (modelName != "EM8695"))
                    {
                        Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : Unsupported device model {1}", RET.UNSUPPORTED_DEVICE_MODEL, modelName));
                        return RET.UNSUPPORTED_DEVICE_MODEL;
                    }
                }
                else if (line.StartsWith("Revision"))
                {
                    if (lFdtContext!.isFirstAti && (InputArg.fastbootDownload == false))
                    {
                        Utility.log(ConsOut.ALWAYS, line);
                    }
                }
            }
            if (lFdtContext!.isFirstAti && (InputArg.fastbootDownload == false))
            {
                Utility.log(ConsOut.ALWAYS, "");
            }
            lFdtContext!.isFirstAti = false;

            return 0;
        }
    }

    public class JobAtReset : AtCmdJobBase
    {
        public override string getName()
        {
            return "JobAtReset";
        }

        public override async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            Utility.log(ConsOut.ALWAYS, "\n\nWaiting for module initalization");
            Utility.logNoLine(ConsOut.ALWAYS, "Module Rebooting......................");

            return await executeAtCmd(AtCmd.AT_RESET);
        }
    }

    public class JobAtGetOemPriInfo : AtCmdJobBase
    {
        /// <summary>
        /// 20 attempts with 5000 ms between them allow up to 19 waits, about 95 s, for the value to
        /// move past 0 or 1.
        /// </summary>
        private const int RETRY_COUNT = 20;
        private const int RETRY_TIME = 5000;

        private FdtContext? lFdtContext;

        public override string getName()
        {
            return "JobAtGetOemPriInfo";
        }

        public override async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");
            lFdtContext = fdtContext;

            // When isOemDownload is false, no command is sent and getoempriInfoResult keeps its
            // current value.
            if (!lFdtContext!.isOemDownload)
            {
                return 0;
            }

            return await executeAtCmd(AtCmd.AT_GETOEMPRIINFO, parseAtResponse, RETRY_COUNT, RETRY_TIME);
        }

        /// <summary>
        /// Expects the echoed command on the first line and the value on the second. For example,
        /// the lines "at!getoempriinfo" and "1" give 1, so the command is sent again after
        /// RETRY_TIME. A "2" ends the retries, and JobAtPriId and main then act on it. A blank
        /// second line is stored as 3 and accepted. A non-number, or any number other than 0 to 3,
        /// ends the step with AT_COMMAND_EXECUTE_FAIL through executeAtCmd.
        /// </summary>
        private int parseAtResponse(string[] output)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".parseAtResponse()");

            // StartsWith is case-sensitive here, so the echo must be in lower case; any other
            // first line is treated as an error, not as a retry.
            if (output[0].StartsWith("at!getoempriinfo"))
            {
                if (output[1].TrimEnd().Length == 0)
                {
                    lFdtContext!.getoempriInfoResult = 3; // reserved
                    return 0;
                }
                try
                {
                    // The value is stored before the switch, so the last value read stays in the
                    // context even when the step then fails or runs out of retries.
                    lFdtContext!.getoempriInfoResult = int.Parse(output[1].TrimEnd());
                    switch (lFdtContext!.getoempriInfoResult)
                    {
                        case (0): // OEM PRI is default or 0
                        case (1): // OEM PRI not default
                            return RET.INTERNAL_CHECK_OUTPUT_NOT_READY; // wait for retry
                        case (2): // OEM PRI switch in progress
                            return 0;
                        case (3): // reserved
                            return 0;
                        default: // unexpected value
                            Utility.log(ConsOut.ALWAYS, 
                                String.Format("{0}.parseAtResponse(), response = {1}",
                                    getName(), lFdtContext!.getoempriInfoResult));
                            return RET.INTERNAL_CHECK_OUTPUT_ERROR;                            
                    }
                }
                catch (Exception ex)
                {
                    Utility.log(ConsOut.ALWAYS, 
                        getName() + ".parseAtResponse(), parse result exception = " + ex.Message);
                    return RET.INTERNAL_CHECK_OUTPUT_ERROR;
                }
            }
            else
            {
                Utility.log(ConsOut.ALWAYS, getName() + ".parseAtResponse(), not at!getoempriinfo");
                return RET.INTERNAL_CHECK_OUTPUT_ERROR;
            }
        }
    }

    public class JobAtPriId : AtCmdJobBase
    {
        private const int RETRY_COUNT = 20;
        private const int RETRY_TIME = 5000;

        public override string getName()
        {
            return "JobAtPriId";
        }

        public override async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            // Runs only after JobAtGetOemPriInfo stored 2; in any other case it returns 0 without
            // sending anything.
            if (fdtContext.getoempriInfoResult != 2)
            {
                return 0;
            }

            return await executeAtCmd(AtCmd.AT_PRIID, parseAtResponse, RETRY_COUNT, RETRY_TIME);
        }

        /// <summary>
        /// Any line containing the progress text asks executeAtCmd for a retry. Once no line
        /// contains it, the step passes. If the text is still present after 20 attempts, the step
        /// fails with AT_COMMAND_EXECUTE_FAIL.
        /// </summary>
        private int parseAtResponse(string[] output)
        {
            string target = "Switching in progress";
            Utility.log(ConsOut.DEBUG, getName() + ".parseAtResponse()");

            for (int i = 0; i < output.Length; ++i)
            {
                if (output[i].IndexOf(target) >= 0)
                {
                    return RET.INTERNAL_CHECK_OUTPUT_NOT_READY; // wait for retry
                }
            }
            return 0;
        }
    }

    public class JobAtGpio : AtCmdJobBase
    {
        private readonly bool isBackup;
        /// <summary>
        /// Static, so the value read by the backup instance (isBackup true) survives until the
        /// restore instance, which createJob builds later as a separate object. It is 0 until a
        /// backup parse sets it.
        /// </summary>
        static private int isGpioSarEnable {get; set;}

        public JobAtGpio(bool isBackup)
        {
            this.isBackup = isBackup;
            Utility.log(ConsOut.DEBUG, String.Format("{0}, isBackup={1}, isGpioSarEnable={2}", getName(), isBackup, isGpioSarEnable));
        }

        public override string getName()
        {
            return "JobAtGpio";
        }

        public override async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            // Backup sends AT_CUSTOM and parses the reply. Restore appends the saved value to
            // AT_CUSTOM_GPIOSARENABLE; for example, a saved 1 appends "1". Both do nothing unless
            // backup_gpiosar is set.
            if (isBackup)
            {
                return (InputArg.backup_gpiosar) ? await executeAtCmd(AtCmd.AT_CUSTOM, parseAtResponse) : 0;
            }
            else
            {
                if (InputArg.backup_gpiosar)
                {
                    return await executeAtCmd(String.Format("{0}{1}", AtCmd.AT_CUSTOM_GPIOSARENABLE, isGpioSarEnable));
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Stores 1 when any line contains GPIOSARENABLE and 0 otherwise. It returns 0 in both
        /// cases, so the content of the reply never causes a retry or a failure.
        /// </summary>
        private int parseAtResponse(string[] output)
        {
            string target = "GPIOSARENABLE";
            Utility.log(ConsOut.DEBUG, getName() + ".parseAtResponse()");

            for (int i = 0; i < output.Length; ++i)
            {
                if (output[i].IndexOf(target) >= 0)
                {
                    isGpioSarEnable = 1;
                    Utility.log(ConsOut.DEBUG, String.Format("{0}.parseAtResponse(), isGpioSarEnable={1}", getName(), isGpioSarEnable));
                    return 0;
                }
            }

            isGpioSarEnable = 0;
            Utility.log(ConsOut.DEBUG, String.Format("{0}.parseAtResponse(), isGpioSarEnable={1}", getName(), isGpioSarEnable));
            return 0;
        }
    }

    public class JobAtEntercnd : AtCmdJobBase
    {
        public override string getName()
        {
            return "JobAtEntercnd";
        }

        public override async Task<int> executeAsync(FdtContext fdtContext)
        {
            Utility.log(ConsOut.DEBUG, getName() + ".executeAsync()");

            // Gated by the same backup_gpiosar flag as JobAtGpio, which is queued right after this
            // job in both phases.
            if (InputArg.backup_gpiosar)
            {
                return await executeAtCmd(AtCmd.AT_ENTERCND);
            }
            else
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Subclasses override getName and executeAsync and reuse executeAtCmd; the default
    /// executeAsync sends ATI with no output check.
    /// </summary>
    public abstract class AtCmdJobBase : IJobStrategy
    {
        /// <summary>
        /// The defaults give 5 attempts 3000 ms apart, so at most 4 waits, 12 s, before
        /// AT_COMMAND_EXECUTE_FAIL.
        /// </summary>
        private const int DEFAULT_RETRY_COUNT = 5;
        private const int DEFAULT_RETRY_TIME = 3000; // ms

        /// <summary>
        /// Returns 0 once execute succeeds, some line starts with OK, and the callback (if given)
        /// returns 0. MBIM_EXECUTE_STATUS_ERROR, missing output, no OK line and
        /// INTERNAL_CHECK_OUTPUT_NOT_READY each use up one attempt and then wait retryTime, except
        /// after the last attempt. Any other execute error is returned at once. A retryCount of 0
        /// or 1 still sends the command once, because the loop test comes at the end.
        /// </summary>
        public async Task<int> executeAtCmd(string atString,
            CheckOutput? checkOutput = null,
            int retryCount = DEFAULT_RETRY_COUNT,
            int retryTime = DEFAULT_RETRY_TIME) // retry every xx ms
        {
            Utility.log(ConsOut.DEBUG, "executeAtCmd(" + atString + ")");

            int currentCount = 0;
            bool passAllCheck = false;
            do
            {
                currentCount++;

                int execRet = await AtPortManager.getInstance().execute(atString);

                if (execRet != 0)
                {
                    if (execRet == RET.MBIM_EXECUTE_STATUS_ERROR)
                    {
                        // On process timeout the module is busy, retry.
                        if (currentCount < retryCount)
                        {
                            await Task.Delay(retryTime);
                        }
                    }
                    else
                    {
                        return execRet;
                    }
                }
                else
                {
                    string[]? output = AtPortManager.getInstance().getExecuteOutput();
                    if ((output == null) || (checkOutputOK(output) == false))
                    {
                        // If no output or final line no "OK", retry.
                        if (currentCount < retryCount)
                        {
                            await Task.Delay(retryTime);
                        }
                    }
                    else
                    {
                        if (checkOutput != null)
                        {
                            int checkOutputRet = checkOutput(output);
                            switch (checkOutputRet)
                            {
                                case 0:
                                    break;
                                case RET.INTERNAL_CHECK_OUTPUT_NOT_READY: // wait for retry
                                    {
                                        if (currentCount < retryCount)
                                        {
                                            await Task.Delay(retryTime);
                                        }
                                        // In a do-while, continue jumps to the loop test, so this
                                        // attempt counts and passAllCheck stays false.
                                        continue;
                                    }
                                case RET.UNSUPPORTED_DEVICE_MODEL:
                                    return checkOutputRet;
                                // The parser's generic error becomes AT_COMMAND_EXECUTE_FAIL,
                                // while UNSUPPORTED_DEVICE_MODEL above keeps its own code so that
                                // main returns it.
                                case RET.INTERNAL_CHECK_OUTPUT_ERROR: // common error code
                                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : checkOutput error", RET.AT_COMMAND_EXECUTE_FAIL));
                                    return RET.AT_COMMAND_EXECUTE_FAIL;
                                default:
                                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : Unknown checkOutput ret = {1}", RET.AT_COMMAND_EXECUTE_FAIL, checkOutputRet));
                                    return RET.AT_COMMAND_EXECUTE_FAIL;
                            }
                        }
                        passAllCheck = true;
                    }
                }
            } while ((currentCount < retryCount) && (passAllCheck == false));
            if (passAllCheck)
            {
                return 0;
            }

            Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : Execute At command fail", RET.AT_COMMAND_EXECUTE_FAIL));
            return RET.AT_COMMAND_EXECUTE_FAIL;
        }

        public virtual string getName()
        {
            return "AtCmdJobBase";
        }

        public virtual async Task<int> executeAsync(FdtContext fdtContext)
        {
            return await executeAtCmd(AtCmd.ATI);
        }

        /// <summary>
        /// An OK at the start of any line is accepted, not only on the last line.
        /// </summary>
        private bool checkOutputOK(string[] output)
        {
            foreach (string line in output)
            {
                if (line.StartsWith("OK"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
