/*
 * Runs the flashing tool end to end against a simulated module in a temporary folder, then checks
 * its exit code, console output and the files the module writes under "flash" and "custom". Each
 * test creates a TestFolder and then a Module on it, and both are disposed at the end of the test.
 * Module options choose the case under test: no MBIM channel, fastboot mode, a GPIO SAR value, a
 * model name or a partition list. One test drives PortMbim directly instead of the tool.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace flash_download_tool.Tests
{
    /// <summary>
    /// Firmware updates with the module stand-in plugged in (shared/JOBS.md, jobs 3 to 6, 8, 9).
    /// </summary>
    public class UpdateTests
    {
        [Fact]
        public void UpdateOverMbimChannelFlashesTheImageAndFindsTheModuleAgain()
        {
            using (var folder = new TestFolder())
            using (new Module(folder))
            {
                // "-a" is the automated mode; the assertion that no Enter prompt appears depends
                // on it.
                var run = new FdtwRun(folder, "-f", folder.path(folder.image("modem.img")), "-a");

                Assert.Equal(0, run.exitCode());
                Assert.Contains("Searching the MBIM port .OK", run.Output);
                Assert.Contains("Module Information", run.Output);
                Assert.Contains("Upgrade Successful", run.Output);
                Assert.Contains("Elapsed Time:", run.Output);
                Assert.DoesNotContain("Press Enter to continue", run.Output);
                // The modem partition file holds exactly the text "image of modem.img", so it came
                // from the image given with "-f".
                Assert.Equal("image of modem.img", File.ReadAllText(folder.path("flash", "modem")));
            }
        }

        /// <summary>
        /// Between two successful checks, the single interface file in "mbn" is renamed to a new
        /// uppercase braced GUID. The port must then open that new interface, and a second close
        /// must still return 0.
        /// </summary>
        [Fact]
        public async Task MbimPortOpensTheInterfaceOfItsLastCheckAndClosesTwice()
        {
            using (var folder = new TestFolder())
            using (new Module(folder))
            {
                // The stand-ins compiled into the program read this process's stub folder.
                Environment.SetEnvironmentVariable("STUB_DIR", folder.Path);
                // STUB_DIR is process-wide and must be set before the port is created and
                // initialised.
                var port = new PortMbim();
                port.init();
                Assert.Equal(0, port.check());
                // The module comes back under a new interface ID.
                string interfaceFile = Directory.GetFiles(folder.path("mbn")).Single();
                File.Move(interfaceFile, folder.path("mbn", "{" + Guid.NewGuid().ToString().ToUpper() + "}"));
                Assert.Equal(0, port.check());

                Assert.Equal(0, await port.open());
                Assert.Equal(0, await port.close());
                Assert.Equal(0, await port.close());
            }
        }

        /// <summary>
        /// With "--no-mbim" the MBIM search has nothing to find, and the tool must flash over the
        /// COM port instead.
        /// </summary>
        [Fact]
        public void UpdateOverComPortWhenTheModuleHasNoMbimChannel()
        {
            using (var folder = new TestFolder())
            using (new Module(folder, "--no-mbim"))
            {
                var run = new FdtwRun(folder, "-f", folder.image("modem.img"), "-a");

                Assert.Equal(0, run.exitCode());
                Assert.Contains("Searching the COM port .OK", run.Output);
                Assert.Contains("Upgrade Successful", run.Output);
                Assert.True(File.Exists(folder.path("flash", "modem")));
            }
        }

        /// <summary>
        /// Without "-a" the tool prompts for Enter; the test passes only if closed input ends it
        /// with exit code 0. In fastboot mode no module information is printed.
        /// </summary>
        [Fact]
        public void UpdateInFastbootModeWithoutAutomatedModeWaitsForEnterAndEndsWhenInputCloses()
        {
            using (var folder = new TestFolder())
            using (new Module(folder, "--fastboot"))
            {
                var run = new FdtwRun(folder, "-dfb", "-f", folder.image("modem.img"));

                Assert.Equal(0, run.exitCode());
                Assert.DoesNotContain("Module Information", run.Output);
                Assert.Contains("Upgrade Successful", run.Output);
                Assert.Contains("Press Enter to continue", run.Output);
                Assert.True(File.Exists(folder.path("flash", "modem")));
            }
        }

        /// <summary>
        /// The module starts with GPIOSARENABLE=1; after flashing, "-gpiosar" must leave that line
        /// in the "custom" file.
        /// </summary>
        [Fact]
        public void GpioSarSettingIsRestoredAfterTheFlashingClearedIt()
        {
            using (var folder = new TestFolder())
            using (new Module(folder, "--gpiosar", "1"))
            {
                var run = new FdtwRun(folder, "-gpiosar", "-f", folder.image("modem.img"), "-a");

                Assert.Equal(0, run.exitCode());
                Assert.Contains("GPIOSARENABLE=1", File.ReadAllText(folder.path("custom")));
            }
        }

        /// <summary>
        /// Exit code 8 together with no fastboot search shows the model check rejects EM8691 before
        /// the boot hold.
        /// </summary>
        [Fact]
        public void UnsupportedModelStopsBeforeBootHold()
        {
            using (var folder = new TestFolder())
            using (new Module(folder, "--model", "EM8691"))
            {
                var run = new FdtwRun(folder, "-f", folder.image("modem.img"), "-a");

                Assert.Equal(8, run.exitCode());
                Assert.Contains("Unsupported device model EM8691", run.Output);
                Assert.DoesNotContain("Searching the fastboot device", run.Output);
            }
        }

        /// <summary>
        /// The module accepts only the modem partition, so flashing nvram fails, and code 43 is
        /// both printed and returned.
        /// </summary>
        [Fact]
        public void FlashTheModuleRefusesStopsTheUpdate()
        {
            using (var folder = new TestFolder())
            using (new Module(folder, "--fastboot", "--partitions", "modem"))
            {
                var run = new FdtwRun(folder, "-dfb", "-f", folder.image("modem.img"), folder.image("nvram.img"), "-a");

                Assert.Equal(43, run.exitCode());
                Assert.Contains("Error 43 : fastboot flash nvram FAILED", run.Output);
                Assert.DoesNotContain("Upgrade Successful", run.Output);
            }
        }
    }
}
