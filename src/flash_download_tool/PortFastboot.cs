/*
 * Runs an external fastboot executable as a child process. init picks the executable. It first
 * builds a path from an install-location value under a local-machine uninstall key, trying the
 * 64-bit registry view before the 32-bit one. Failing that, it uses fastboot.exe in the current
 * directory, and it returns ERR_NO_FASTBOOT if neither file exists. execute passes its string as
 * the command line, waits for the process to exit, and returns both output streams in a
 * FastbootReturn. check, open and close do no device work and return OK, while execute needs a
 * path from a successful init.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace flash_download_tool
{
    /// <summary>
    /// Holds the text of one fastboot run: standard error in err_msg and standard output in output.
    /// </summary>
    public class FastbootReturn
    {
        public string err_msg { get; set; }
        public string output { get; set; }
    }

    public class PortFastboot : IPortStrategy<FastbootReturn>
    {
        /// <summary>
        /// Empty until init succeeds; execute uses it as the process file name.
        /// </summary>
        string lFastbootPath = "";

        public int init()
        {
            bool found = false;
            // Reset so that a path from an earlier init cannot outlive a failed search.
            lFastbootPath = "";

            // 1. Registry scan
            Utility.log(ConsOut.DEBUG, "[init] Checking: HKEY_LOCAL_MACHINE ");
            
            // Check both 32-bit and 64-bit registry locations
            RegistryView[] registryViews = { RegistryView.Registry64, RegistryView.Registry32 };
            
            // Both registry views are searched because 32-bit and 64-bit registry redirection can
            // place the key in either one; the loop stops after the first view that yields an
            // existing file.
            foreach (var view in registryViews)
            {
                if (found) break;
                
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        // Try to find the uninstall entry
                        string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Sierra Wireless Inc EM8695";
                        Utility.log(ConsOut.DEBUG, String.Format("[init] Checking: HKEY_LOCAL_MACHINE ({0})\\{1}", view, uninstallKey));
                        
                        using (var key = baseKey.OpenSubKey(uninstallKey))
                        {
                            if (key != null)
                            {
                                // The value is used as a folder: surrounding quotes are trimmed
                                // and the relative path to fastboot.exe is appended.
                                var installLocation = key.GetValue("InstallString");
                                if (installLocation != null)
                                {
                                    string installPath = installLocation.ToString().Trim('"');
                                    lFastbootPath = installPath + @"\driver\adb\fastboot.exe";
                                    
                                    // If the file is missing, lFastbootPath keeps the candidate
                                    // for now, and the current-directory step below overwrites it.
                                    if (File.Exists(lFastbootPath))
                                    {
                                        found = true;
                                        Utility.log(ConsOut.DEBUG, String.Format("Fastboot found in Registry ({0}): {1}", view, lFastbootPath));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged, so the other view and the current-directory step
                    // still run.
                    Utility.log(ConsOut.DEBUG, String.Format("Registry search error ({0}): {1}", view, ex.Message));
                }
            }

            // 2. CurrentDirectory
            if (!found)
            {
                // Environment.CurrentDirectory is the working directory of the process, which need
                // not be the folder holding the executable.
                lFastbootPath = Path.Combine(Environment.CurrentDirectory, "fastboot.exe");
                
                if (!File.Exists(lFastbootPath))
                {
                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : Fastboot file ({1}) not exist", ExitCode.ERR_NO_FASTBOOT, lFastbootPath));
                    return (int)ExitCode.ERR_NO_FASTBOOT;
                }
            }

            Utility.log(ConsOut.DEBUG, "lFastbootPath = " + lFastbootPath);
            return (int)ExitCode.OK;
        }

        /// <summary>
        /// Always OK, so a poll loop using this port ends on its first check.
        /// </summary>
        public int check() {
            return (int)ExitCode.OK;
        }

        public async Task<int> open() 
        {
            // none
            await Task.Delay(0);
            return (int)ExitCode.OK;
        }

        public async Task<FastbootReturn> execute(string executeString) {
            Utility.log(ConsOut.DEBUG, "PortFastboot.execute(" + executeString + ")");
            // Standard input is redirected but nothing is written to it. The exit code is not
            // read, so callers judge a run by the returned text.
            Process cmd = new Process();
            cmd.StartInfo.FileName = lFastbootPath;
            cmd.StartInfo.RedirectStandardInput = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.Arguments = executeString;
            cmd.Start();

            FastbootReturn fastbootReturn = new FastbootReturn();

            // read stdout and stderr concurrently to improve performance and avoid deadlock
            var errorTask = cmd.StandardError.ReadToEndAsync();
            var outputTask = cmd.StandardOutput.ReadToEndAsync();

            // Wait for the fastboot process to exit
            await Task.Run(() => cmd.WaitForExit());

            // These are awaited after the exit wait, which ran on a pool thread instead of the
            // caller's thread; by then both reads have reached end of stream and hold the full
            // text.
            fastbootReturn.err_msg = await errorTask;
            fastbootReturn.output = await outputTask;

            // Trailing CR/LF is trimmed only for the log; the strings returned to the caller keep
            // it.
            if (fastbootReturn.err_msg.Length > 0)
            {
                Utility.log(ConsOut.DEBUG, "StandardError = (" + fastbootReturn.err_msg.TrimEnd(new char[] { '\r', '\n' }) + ")");
            }

            if (fastbootReturn.output.Length > 0) {
                Utility.log(ConsOut.DEBUG, "StandardOutput = (" + fastbootReturn.output.TrimEnd(new char[] { '\r', '\n' }) + ")");
            }

            // The process handle is released only after both streams have been collected.
            cmd.Close();
            cmd.Dispose();
            return fastbootReturn;
        }

        public async Task<int> close()
        {
            await Task.Delay(0);
            return (int)ExitCode.OK;
        }

        /// <summary>
        /// Returns the executable chosen by init, or an empty string before init has run.
        /// </summary>
        public string getFastbootPath()
        {
            return lFastbootPath;
        }
    }
}
