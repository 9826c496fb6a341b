/*
 * Console entry point. It stops if another process runs under the same executable name, keeps the
 * system and display awake, and parses the command line into InputArg settings. On valid arguments
 * it runs Fdt.main synchronously and then reports the elapsed time. The process exit code is the
 * ExitCode value from parsing or from the run. Help and argument errors print usage and wait for a
 * key. After a run it waits for a key unless -a was given and the run succeeded. A handler for
 * unhandled exceptions is installed just before the run; it logs the exception and exits with
 * ERR_UNHANDLED.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace flash_download_tool
{
    public static class FdtConsole
    {
        /// <summary>
        /// Started before parsing, so the reported time covers argument checks as well as the whole
        /// download.
        /// </summary>
        private static Stopwatch stopWatch = new Stopwatch();

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// ES_CONTINUOUS keeps the requested state until the next call. The other two flags ask
        /// that the system and the display stay on, and the ES_CONTINUOUS-only call later releases
        /// them.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        public static int Main(string[] args)
        {
            // To enable QuickEdit
            ConsoleHelper.EnableQuickEdit();
            Utility.log(ConsOut.DEBUG, "EnableQuickEdit");

            // Counts processes named after this assembly's file name without its extension. The
            // current process is one of them, so more than one means another copy is running. Kill
            // ends this process after the key press, so the rest of Main never runs.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location)).Length > 1)
            {
                Utility.log(ConsOut.ALWAYS, "Another instance of this application is already running. Exit FW update");
                Utility.log(ConsOut.ALWAYS, "Press any key to continue ...");
                Console.ReadKey();
                Process.GetCurrentProcess().Kill();
            }

            // Prevent Monitor/Display Power Management
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);

            stopWatch.Start();

            // parseArgs fills the static InputArg fields; its return value picks the branch below.
            int result = parseArgs(args);

            // exit program if error
            switch (result)
            {
                case (int)ExitCode.ERR_ARG:
                    Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : Invalid argument\n", result));
                    showHelp();
                    Console.ReadKey();
                    stopWatch.Stop();
                    return result;

                case (int)ExitCode.ARG_HELP:
                    showHelp();
                    Console.ReadKey();
                    stopWatch.Stop();
                    return result;

                case (int)ExitCode.OK:
                    Fdt fdt = new Fdt();
                    Utility.log(ConsOut.DEBUG, "fdtw args = (" + String.Join(" ", args) + ")");
                    // Installed only on the download path, so a failure during parsing is not
                    // routed through this handler.
                    AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
                    // Blocks the main thread until the async run finishes; GetResult rethrows a
                    // faulted task's exception directly rather than wrapped.
                    result = fdt.main().GetAwaiter().GetResult();
                    Utility.log(ConsOut.DEBUG, String.Format("fdt.main(), result = {0}", result));
                    if (result == (int)ExitCode.OK)
                    {
                        Utility.log(ConsOut.ALWAYS, "Upgrade Successful");
                    }
                    break;

                default:
                    Utility.log(ConsOut.ALWAYS, String.Format("\nUnsupported result = {0}\n", result));
                    stopWatch.Stop();
                    return result;
            }

            // Only the download path gets here; help, argument errors and unknown results return
            // earlier without showing elapsed time.
            stopWatch.Stop();
            showElapsedTime(stopWatch.ElapsedMilliseconds);

            // Allow PC to go to sleep
            SetThreadExecutionState(ES_CONTINUOUS);

            // press Enter to exit program
            if (InputArg.exit_dl_complete == false || result != (int)ExitCode.OK)
            {
                // Skipped only when -a was given and the run returned OK; a failed run with -a
                // still waits for a key.
                Utility.log(ConsOut.ALWAYS, "\nPress Enter to continue ...");
                Console.ReadKey();
            }

            return result;
        }

        /// <summary>
        /// Walks the arguments once. -f takes the following non-dash tokens as firmware files, the
        /// known flags set InputArg fields, and any other dash token is an error. Tokens without a
        /// dash that -f did not take are ignored. Returns ERR_ARG, ARG_HELP or OK.
        /// </summary>
        private static int parseArgs(string[] args)
        {
            // Kept local and copied to InputArg only when parsing succeeds, so a failed parse
            // leaves showDebug_Msg unchanged.
            bool debug = false;

            // check fist argument
            if (args.Length == 0 || args[0].StartsWith("-") == false)
            {
                Utility.log(ConsOut.ALWAYS, "No argument or first argument is not start with -");
                return (int)ExitCode.ERR_ARG;
            }

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-f")
                {
                    // firmware_file_List is static and starts empty, so a non-empty list here
                    // means -f already appeared.
                    if (InputArg.firmware_file_List.Count != 0)
                    {
                        Utility.log(ConsOut.ALWAYS, "Argument -f twice");
                        return (int)ExitCode.ERR_ARG;
                    }

                    // get firm file and check exist or not
                    for (int j = 1; (i + j) < args.Length; j++)
                    {
                        // Example: "-f a.bin b.bin -a" adds a.bin and b.bin and stops at -a. The
                        // outer loop then visits a.bin and b.bin again, finds no match for them,
                        // and handles -a normally. "-f -a" fails because j is 1.
                        if (args[i + j].StartsWith("-")) // read next argument
                        {
                            // first argument of -f can't start with "-"
                            if (j == 1)
                            {
                                Utility.log(ConsOut.ALWAYS, "Firmware filename fail");
                                return (int)ExitCode.ERR_ARG;
                            }

                            break;
                        }

                        InputArg.firmware_file_List.Add(args[i + j]);
                    }

                    // -f as the last argument takes no file
                    if (InputArg.firmware_file_List.Count == 0)
                    {
                        Utility.log(ConsOut.ALWAYS, "Firmware filename fail");
                        return (int)ExitCode.ERR_ARG;
                    }

                    Utility.log(ConsOut.DEBUG, "Input files");
                    foreach (string file in InputArg.firmware_file_List)
                    {
                        Utility.log(ConsOut.DEBUG, file);
                        // check file exist or not
                        if (!System.IO.File.Exists(file))
                        {
                            Utility.log(ConsOut.ALWAYS, "Firmware files (" + file + ") not exists");
                            return (int)ExitCode.ERR_ARG;
                        }
                    }
                }
                else if (args[i] == "-h")
                {
                    // Returns at once, so arguments after -h are never checked. An invalid
                    // argument before -h has already returned ERR_ARG.
                    return (int)ExitCode.ARG_HELP;
                }
                else if (args[i] == "-dfb")
                {
                    InputArg.fastbootDownload = true;
                    Utility.log(ConsOut.DEBUG, "Fastboot download directly.");
                }
                else if (args[i] == "-a")
                {
                    InputArg.exit_dl_complete = true;
                    Utility.log(ConsOut.DEBUG, "Confirm to exit : false");
                }
                else if (args[i] == "-debug")
                {
                    debug = true;
                    Utility.log(ConsOut.DEBUG, "Enable debug log");
                }
                else if (args[i] == "-gpiosar")
                {
                    InputArg.backup_gpiosar = true;
                    Utility.log(ConsOut.DEBUG, "Enable backup/restore gpio sar setting");
                }
                else if (args[i].StartsWith("-"))
                {
                    Utility.log(ConsOut.ALWAYS, "Unsupport argument " + args[i]);
                    return (int)ExitCode.ERR_ARG;
                }
            }

            // Checked after the loop, so the order of the two flags on the command line does not
            // matter.
            if (InputArg.fastbootDownload && InputArg.backup_gpiosar)
            {
                Utility.log(ConsOut.ALWAYS, "\n-dfb and -gpiosar can't enable at same time");
                return (int)ExitCode.ERR_ARG;
            }

            // Only reached on success, when every argument was accepted.
            InputArg.showDebug_Msg = debug;
            return (int)ExitCode.OK;
        }

        private static void showHelp()
        {
            Utility.log(ConsOut.ALWAYS, "Usage:\nfdtw.exe -f [image file] [-a] [-debug] [-dfb] [-gpiosar] [-h]");
            Utility.log(ConsOut.ALWAYS, "-a : Automated mode - not prompt for user to press Enter when finished.");
            Utility.log(ConsOut.ALWAYS, "-debug : Debug log to file");
            Utility.log(ConsOut.ALWAYS, "-dfb : Download image while device stay in fastboot mode");
            Utility.log(ConsOut.ALWAYS, "-gpiosar : Backup/restore gpio sar setting");
            Utility.log(ConsOut.ALWAYS, "-h : Show help");
        }

        /// <summary>
        /// Prints the elapsed time as hours, minutes, seconds and milliseconds. For example,
        /// 3723456 ms gives 01h:02m:03s:456ms. TimeSpan.Hours is only the hours part within a day,
        /// so 25 hours would show as 01h.
        /// </summary>
        private static void showElapsedTime(long ms)
        {
            TimeSpan t = TimeSpan.FromMilliseconds(ms);
            string elapsed = string.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms", t.Hours, t.Minutes, t.Seconds, t.Milliseconds);
            Utility.log(ConsOut.ALWAYS, "\nElapsed Time: " + elapsed);
        }

        /// <summary>
        /// Logs the exception and waits for a key unless -a was set. It then ends the process with
        /// ERR_UNHANDLED, so Main's normal ending and its exit prompt do not run.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            Utility.log(ConsOut.ALWAYS, String.Format("\nError {0} : UnhandledExceptionHandler(), ex = {1}", ExitCode.ERR_UNHANDLED, ex));
            if (InputArg.exit_dl_complete == false)
            {
                Utility.log(ConsOut.ALWAYS, "\nPress Enter to continue ...");
                Console.ReadKey();
            }

            Environment.Exit((int)ExitCode.ERR_UNHANDLED);
        }

        /// <summary>
        /// Win32 values: -10 selects the standard input handle and 64 is the QuickEdit bit of the
        /// console input mode.
        /// </summary>
        private const int STD_INPUT_HANDLE = -10;
        private const uint ENABLE_QUICK_EDIT_MODE = 64;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll")]
        static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint mode);

        [DllImport("kernel32.dll")]
        static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

        /// <summary>
        /// Disable QuickEdit
        /// </summary>
        private static void DisableQuickEditMode()
        {
            IntPtr consoleHandle = GetStdHandle(STD_INPUT_HANDLE);
            uint prevConsoleMode;
            // The current mode is read first so that only the QuickEdit bit changes and the other
            // mode flags are written back as they were; neither call's return value is checked.
            GetConsoleMode(consoleHandle, out prevConsoleMode);
            prevConsoleMode &= ~ENABLE_QUICK_EDIT_MODE;  // disable QuickEdit
            SetConsoleMode(consoleHandle, prevConsoleMode);
        }
    }
}
