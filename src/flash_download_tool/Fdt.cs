/*
 * Drives one flashing run as a queue of job steps that all receive the same FdtContext. The
 * constructor sets the temp folder and log path. main builds the default sequence, then takes each
 * job type in turn, builds a fresh job object for it through createJob and awaits it, stopping at
 * the first nonzero result and returning that code. One step can append further steps while the
 * queue runs, so the sequence is not fixed in advance. fdt_exit runs a separate pair of clean-up
 * steps and does not stop on their results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace flash_download_tool
{
    public class Fdt
    {
        /// <summary>
        /// Single context handed to every job, so a value written by one step, such as the
        /// getoempriInfo result, is read by later steps and by main itself.
        /// </summary>
        private readonly FdtContext fdtContext = new FdtContext();
        /// <summary>
        /// FIFO order of steps; types enqueued while main is running execute only after every step
        /// already in the queue.
        /// </summary>
        private readonly Queue<JobType> jobQueue = new Queue<JobType>();

        public Fdt()
        {
            init();
        }

        /// <summary>
        /// Returns 0 only when every queued job returns 0. Otherwise it returns the first failing
        /// job's code, or INTERNAL_CREATE_JOB_FAIL when a job type has no factory case; the
        /// remaining steps are not run.
        /// </summary>
        public async Task<int> main()
        {
            initJobQueue();

            while (jobQueue.Count > 0)
            {
                JobType jobType = jobQueue.Dequeue();
                // A new instance is built per dequeue, so jobs keep no state from one step to the
                // next except through fdtContext and static members.
                IJobStrategy job = createJob(jobType);
                if (job == null)
                {
                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : createJob() error, jobType = {1}", RET.INTERNAL_CREATE_JOB_FAIL, jobType));
                    return RET.INTERNAL_CREATE_JOB_FAIL;
                }
                int jobRet = await job.executeAsync(fdtContext);
                Utility.log(ConsOut.DEBUG, String.Format("{0}.executeAsync(), result = {1}", job.getName(), jobRet));
                if (jobRet != 0)
                {
                    return jobRet;
                }
                // Check if module need set OEM
                if (jobType == JobType.JobAtGetOemPriInfo)
                {
                    Utility.log(ConsOut.DEBUG, String.Format("fdtContext.isOemDownload = {0}", fdtContext.isOemDownload));
                    Utility.log(ConsOut.DEBUG, String.Format("fdtContext.getoempriInfoResult = {0}", fdtContext.getoempriInfoResult));
                    // A value of 2 means the OEM PRI switch is in progress (see
                    // JobAtGetOemPriInfo). The module is then reset, its port is found again in
                    // after-reset mode and reopened, and ATE and ATI run again, so the model is
                    // checked once more after the reboot.
                    if (fdtContext.isOemDownload && (fdtContext.getoempriInfoResult == 2))
                    {
                        jobQueue.Enqueue(JobType.JobAtReset);
                        jobQueue.Enqueue(JobType.JobCloseAtPort);
                        jobQueue.Enqueue(JobType.JobWaitReset);
                        jobQueue.Enqueue(JobType.JobGetAtPortAfterReset);
                        jobQueue.Enqueue(JobType.JobOpenAtPort);
                        jobQueue.Enqueue(JobType.JobAte);
                        jobQueue.Enqueue(JobType.JobAti);
                    }
                    // Enqueued in both branches: it closes the port right after the query, or
                    // after the post-reset ATI when the reset steps were added.
                    jobQueue.Enqueue(JobType.JobCloseAtPort);
                }
            }
            return 0;
        }

        /// <summary>
        /// The clean-up jobs' results are only logged, so this returns 0 unless a job cannot be
        /// created.
        /// </summary>
        public async Task<int> fdt_exit()
        {
            List<JobType> exitJobList = new List<JobType>()
            {
                JobType.JobSSSerialFalse,
                JobType.JobSSMbimFalse,
            };

            foreach (JobType jobType in exitJobList)
            {
                IJobStrategy job = createJob(jobType);
                if (job == null)
                {
                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : createJob() error, jobType = {1}", RET.INTERNAL_CREATE_JOB_FAIL, jobType));
                    return RET.INTERNAL_CREATE_JOB_FAIL;
                }
                int jobRet = await job.executeAsync(fdtContext);
                Utility.log(ConsOut.DEBUG, String.Format("{0}.executeAsync(), result = {1}", job.getName(), jobRet));
            }
            return 0;
        }

        /// <summary>
        /// The log file name has minute resolution, so two runs started in the same minute get the
        /// same path.
        /// </summary>
        private void init()
        {
            // init fdtContext
            fdtContext.userTempFolder = Path.GetTempPath();

            // init log
            Global.userTempLog = Path.Combine(Path.GetTempPath(), "fdtw_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".log");

            // Show current version
            Version? v = Assembly.GetExecutingAssembly().GetName().Version;
            Utility.log(ConsOut.ALWAYS, String.Format("FDTW Version: {0}", v));
        }

        /// <summary>
        /// Order matters: the port is found before it is opened, AT commands need the open port,
        /// and in the first phase the port is closed before JobFastboot. When fastbootDownload is
        /// set, that first AT phase is skipped and flashing follows JobCheckEnv directly. The part
        /// after JobFastboot is queued in both modes: it finds the port in after-reset mode,
        /// rechecks the model with ATI and restores the GPIO SAR value.
        /// </summary>
        private void initJobQueue()
        {
            jobQueue.Enqueue(JobType.JobCheckEnv);
            if (InputArg.fastbootDownload == false)
            {
                jobQueue.Enqueue(JobType.JobGetAtPort);
                jobQueue.Enqueue(JobType.JobOpenAtPort);
                jobQueue.Enqueue(JobType.JobAte);
                jobQueue.Enqueue(JobType.JobAti);
                // GPIO SAR backup; both jobs do nothing without -gpiosar.
                jobQueue.Enqueue(JobType.JobAtEntercnd);
                jobQueue.Enqueue(JobType.JobAtGpioTrue);
                jobQueue.Enqueue(JobType.JobAtBootHold);
                jobQueue.Enqueue(JobType.JobCloseAtPort);
            }
            jobQueue.Enqueue(JobType.JobFastboot);
            jobQueue.Enqueue(JobType.JobGetAtPortAfterReset);
            jobQueue.Enqueue(JobType.JobOpenAtPort);
            jobQueue.Enqueue(JobType.JobAte);
            jobQueue.Enqueue(JobType.JobAti);
            // GPIO SAR restore of the setting read before flashing.
            jobQueue.Enqueue(JobType.JobAtEntercnd);
            jobQueue.Enqueue(JobType.JobAtGpioFalse);
            jobQueue.Enqueue(JobType.JobCloseAtPort);
        }

        /// <summary>
        /// Every JobType member has a case, so null comes back only for a value outside the enum. A
        /// member added without a case makes main and fdt_exit stop with INTERNAL_CREATE_JOB_FAIL.
        /// The True/False and AfterReset variants map to one class with a bool argument.
        /// </summary>
        private IJobStrategy? createJob(JobType jobType)
        {
            switch (jobType)
            {
                case JobType.JobGetAtPort:
                    return new JobGetAtPort(false);
                case JobType.JobGetAtPortAfterReset:
                    return new JobGetAtPort(true);
                case JobType.JobOpenAtPort:
                    return new JobOpenAtPort();
                case JobType.JobCloseAtPort:
                    return new JobCloseAtPort();
                case JobType.JobSSSerialTrue:
                    return new JobSSSerial(true);
                case JobType.JobSSMbimTrue:
                    return new JobSSMbim(true);
                case JobType.JobSSSerialFalse:
                    return new JobSSSerial(false);
                case JobType.JobSSMbimFalse:
                    return new JobSSMbim(false);
                case JobType.JobAtBootHold:
                    return new JobAtBootHold();
                case JobType.JobAte:
                    return new JobAte();
                case JobType.JobAtEntercnd:
                    return new JobAtEntercnd();
                case JobType.JobAtGetOemPriInfo:
                    return new JobAtGetOemPriInfo();
                case JobType.JobAtGpioTrue:
                    return new JobAtGpio(true);
                case JobType.JobAtGpioFalse:
                    return new JobAtGpio(false);
                case JobType.JobAti:
                    return new JobAti();
                case JobType.JobAtPriid:
                    return new JobAtPriId();
                case JobType.JobAtReset:
                    return new JobAtReset();
                case JobType.JobFastboot:
                    return new JobFastboot();
                case JobType.JobCheckEnv:
                    return new JobCheckEnv();
                case JobType.JobWaitReset:
                    return new JobWaitReset();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Private step identifiers. Each one is turned into a job object by createJob, which also
        /// picks the constructor argument for the paired members.
        /// </summary>
        private enum JobType
        {
            JobGetAtPort,
            JobGetAtPortAfterReset,
            JobOpenAtPort,
            JobCloseAtPort,
            JobSSSerialTrue,
            JobSSMbimTrue,
            JobSSSerialFalse,
            JobSSMbimFalse,

            JobAtBootHold,
            JobAte,
            JobAtEntercnd,
            JobAtGetOemPriInfo,
            JobAtGpioTrue,
            JobAtGpioFalse,
            JobAti,
            JobAtPriid,
            JobAtReset,

            JobFastboot,
            JobCheckEnv,            
            JobWaitReset
        }
    }
}
