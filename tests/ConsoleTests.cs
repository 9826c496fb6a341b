/*
 * Checks fdtw.exe end to end. Each test makes a fresh TestFolder, starts the program through
 * FdtwRun with that folder as its current, stub and temp folder, then asserts on the exit code and
 * the captured console output. None of the tests plugs in a Module, so the stub folder holds no
 * device for a port search to find. The last test instead calls Fdt.fdt_exit inside the test
 * process, against a Mono registry kept in the test folder.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace flash_download_tool.Tests
{
    /// <summary>
    /// The jobs around an update (shared/JOBS.md, jobs 1, 2, 7, 9 to 12).
    /// </summary>
    public class ConsoleTests
    {
        [Fact]
        public void HelpPrintsTheUsage()
        {
            using (var folder = new TestFolder())
            {
                var run = new FdtwRun(folder, "-h");

                Assert.Equal(31, run.exitCode());
                // FdtwRun joins the captured lines with AppendLine, so under Mono on Linux the
                // usage's first two lines are separated by a single \n.
                Assert.Contains("Usage:\nfdtw.exe -f [image file]", run.Output);
            }
        }

        [Theory]
        [InlineData("No argument or first argument is not start with -")]
        [InlineData("No argument or first argument is not start with -", "modem.img")]
        [InlineData("Firmware filename fail", "-f", "-a")]
        [InlineData("Firmware filename fail", "-f")]
        [InlineData("Argument -f twice", "-f", "modem.img", "-f", "modem.img")]
        [InlineData("Firmware files (missing.img) not exists", "-f", "modem.img", "missing.img")]
        [InlineData("Unsupport argument -x", "-f", "modem.img", "-x")]
        [InlineData("-dfb and -gpiosar can't enable at same time", "-gpiosar", "-f", "modem.img", "-dfb")]
        public void ArgumentErrorsPrintTheReasonAndTheUsage(string reason, params string[] args)
        {
            using (var folder = new TestFolder())
            {
                // modem.img exists in every row, so each row's only fault is the one its reason
                // names; missing.img is never written.
                folder.image("modem.img");
                var run = new FdtwRun(folder, args);

                // Every reason shares the same exit code and the same "Error 1" line; only the
                // reason text tells the cases apart.
                Assert.Equal(1, run.exitCode());
                Assert.Contains(reason, run.Output);
                Assert.Contains("Error 1 : Invalid argument", run.Output);
                Assert.Contains("Usage:", run.Output);
            }
        }

        [Fact]
        public void NoModuleAfterTheMbimAndComSearches()
        {
            using (var folder = new TestFolder())
            {
                var run = new FdtwRun(folder, "-f", folder.image("modem.img"), "-a");

                Assert.Equal(11, run.exitCode());
                // The dots are matched exactly, so these lines depend on how many progress dots
                // each search prints before giving up.
                Assert.Contains("Searching the MBIM port ....failed", run.Output);
                Assert.Contains("Searching the COM port ....failed", run.Output);
                Assert.Contains("no module available", run.Output);
            }
        }

        [Fact]
        public void FastbootNotInstalledStopsBeforeTheModuleIsTouched()
        {
            using (var folder = new TestFolder())
            {
                var run = FdtwRun.withoutUninstallEntry(folder, "-f", folder.image("modem.img"), "-a");

                Assert.Equal(17, run.exitCode());
                // With no uninstall entry, the expected fastboot.exe is the one in the run's
                // working folder, which is the test folder.
                Assert.Contains("Fastboot file (" + folder.path("fastboot.exe") + ") not exist", run.Output);
                // The environment check comes before any port search, so a missing fastboot means
                // no Searching line is printed at all.
                Assert.DoesNotContain("Searching", run.Output);
            }
        }

        [Fact]
        public void DebugLogInTheTempFolderHoldsTheDebugLines()
        {
            using (var folder = new TestFolder())
            {
                var run = FdtwRun.withoutUninstallEntry(folder, "-debug", "-f", folder.image("modem.img"), "-a");

                Assert.Equal(17, run.exitCode());
                // TMPDIR points at the test folder, so the debug log is written there, and Single
                // also requires that exactly one log was made.
                string log = File.ReadAllText(Directory.GetFiles(folder.Path, "fdtw_*.log").Single());
                // The image is passed by its bare name because image() returns the file name, not
                // the full path.
                Assert.Contains("fdtw args = (-debug -f modem.img -a)", log);
                Assert.Contains("JobCheckEnv.executeAsync()", log);
                // Debug lines go only to the log and never to the console.
                Assert.DoesNotContain("JobCheckEnv.executeAsync()", run.Output);
            }
        }

        [Fact]
        public void SecondInstanceEndsWhileOneRuns()
        {
            using (var folder = new TestFolder())
            {
                var first = new FdtwRun(folder, "-f", folder.image("modem.img"), "-a");
                // The first run blocks at the MBIM search, which keeps it alive while the second
                // one starts.
                first.waitForOutput("Searching the MBIM port");

                var second = new FdtwRun(folder, "-f", "modem.img", "-a");
                // The second run is waited on while the first is still alive; only then is the
                // first killed, so the folder can be deleted.
                second.exitCode();
                first.kill();

                Assert.Contains("Another instance of this application is already running", second.Output);
                // The refused instance ends before it prints its version banner.
                Assert.DoesNotContain("FDTW Version", second.Output);
            }
        }

        [Fact]
        public void ExceptionThatEscapesAJobEndsTheRun()
        {
            using (var folder = new TestFolder())
            {
                // A fastboot.exe that is there but cannot be run.
                File.WriteAllText(folder.path("fastboot.exe"), "");
                // The empty file gets past the existence check but cannot be started, so the
                // Win32Exception escapes the job.
                var run = FdtwRun.withoutUninstallEntry(folder, "-dfb", "-f", folder.image("modem.img"), "-a");

                Assert.Equal(91, run.exitCode());
                Assert.Contains("Error ERR_UNHANDLED : UnhandledExceptionHandler(), ex = System.ComponentModel.Win32Exception", run.Output);
            }
        }

        [Fact]
        public async Task ExitResetsSelectiveSuspendOfBothDrivers()
        {
            using (var folder = new TestFolder())
            {
                // Mono's registry, read from here on by this process.
                System.Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder.path("registry"));

                // The job creates the service keys if they are missing, so an empty registry is
                // enough for this test.
                Assert.Equal(0, await new Fdt().fdt_exit());

                foreach (string driver in new[] { "usbser", "wmbclass" })
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + driver))
                    {
                        // A DWORD reads back as a boxed int, and 0 means selective suspend is
                        // disabled.
                        Assert.Equal(0, key.GetValue("SelectiveSuspendEnabled"));
                    }
                }
            }
        }
    }
}
