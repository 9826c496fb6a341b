using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The program refuses a second running instance, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace flash_download_tool.Tests
{
    /// <summary>
    /// A run of fdtw.exe as a separate process with standard input closed: its exit code and its
    /// console output.
    /// </summary>
    public class FdtwRun
    {
        public static readonly string Root = findRoot();
        public static readonly string Bin = Path.Combine(Root, "src", "bin", "Debug", "net48");

        private readonly Process process = new Process();
        private readonly StringBuilder output = new StringBuilder();

        /// <summary>
        /// Started as a user starts it, with stubs/fdtw.
        /// </summary>
        public FdtwRun(TestFolder folder, params string[] args)
            : this(folder, Path.Combine(Root, "stubs", "fdtw"), args)
        {
        }

        /// <summary>
        /// Started with mono alone, the kernel32 stand-in and an empty registry: no uninstall entry.
        /// </summary>
        public static FdtwRun withoutUninstallEntry(TestFolder folder, params string[] args)
        {
            return new FdtwRun(folder, "mono", new[] { Path.Combine(Bin, "fdtw.exe") }.Concat(args).ToArray(), new[]
            {
                ("LD_PRELOAD", Path.Combine(Bin, "win32.so")),
                ("MONO_REGISTRY_PATH", folder.path("registry")),
            });
        }

        private FdtwRun(TestFolder folder, string fileName, string[] args, params (string, string)[] environment)
        {
            process.StartInfo = new ProcessStartInfo(fileName, string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
            {
                WorkingDirectory = folder.Path,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            process.StartInfo.EnvironmentVariables["STUB_DIR"] = folder.Path;
            process.StartInfo.EnvironmentVariables["TMPDIR"] = folder.Path;
            foreach (var (name, value) in environment)
            {
                process.StartInfo.EnvironmentVariables[name] = value;
            }
            process.OutputDataReceived += (sender, e) => append(e.Data);
            process.ErrorDataReceived += (sender, e) => append(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.StandardInput.Close();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// Waits for the run to end (at most 5 minutes) and returns its exit code.
        /// </summary>
        public int exitCode()
        {
            Assert.True(process.WaitForExit(300 * 1000), "still running:\n" + Output);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void waitForOutput(string text)
        {
            for (int i = 0; i < 300 && !Output.Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(text, Output);
        }

        public void kill()
        {
            process.Kill();
            process.WaitForExit();
        }

        private void append(string line)
        {
            if (line != null)
            {
                lock (output) output.AppendLine(line);
            }
        }

        private static string findRoot()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "stubs", "fdtw")))
            {
                directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
            }
            return directory;
        }
    }

    /// <summary>
    /// A new folder for one test: the current folder of the run, its stub folder and temp folder.
    /// </summary>
    public class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fdtw-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string path(params string[] names)
        {
            return System.IO.Path.Combine(new[] { Path }.Concat(names).ToArray());
        }

        /// <summary>
        /// An image file for the partition named by its file name.
        /// </summary>
        public string image(string fileName)
        {
            File.WriteAllText(path(fileName), "image of " + fileName);
            return fileName;
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }

    /// <summary>
    /// The module stand-in, stubs/modem.py, plugged in: started in the test's stub folder and
    /// stopped by its process id.
    /// </summary>
    public class Module : IDisposable
    {
        private readonly Process process;

        public Module(TestFolder folder, params string[] options)
        {
            process = Process.Start(new ProcessStartInfo("python3",
                string.Join(" ", new[] { Path.Combine(FdtwRun.Root, "stubs", "modem.py"), folder.Path }.Concat(options)))
            {
                UseShellExecute = false,
            });
            // Plugged in once it has announced itself.
            string[] announced = { "mbn", "Win32_POTSModem", "fastboot" };
            for (int i = 0; i < 100 && !announced.Any(name => Directory.Exists(folder.path(name)) && Directory.GetFiles(folder.path(name)).Length > 0); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
