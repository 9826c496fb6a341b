// Stand-in helper: the stub folder ($STUB_DIR) where the stand-ins for what Windows and the
// module give the program meet. Each device there is a file of Name=Value lines.
using System;
using System.Collections.Generic;
using System.IO;

namespace Stubs
{
    internal static class StubFolder
    {
        /// <summary>
        /// A path in the stub folder; without STUB_DIR the folder is empty.
        /// </summary>
        public static string path(params string[] names)
        {
            string folder = Environment.GetEnvironmentVariable("STUB_DIR") ?? "";
            return folder.Length == 0 ? "" : Path.Combine(folder, Path.Combine(names));
        }

        /// <summary>
        /// The properties of every file in one subfolder, by file name; a file that goes away
        /// while it is read is left out.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> readFolder(string folder)
        {
            var files = new Dictionary<string, Dictionary<string, string>>();
            string directory = path(folder);
            if (!Directory.Exists(directory))
            {
                return files;
            }
            foreach (string file in Directory.GetFiles(directory))
            {
                try
                {
                    files[Path.GetFileName(file)] = readProperties(file);
                }
                catch (IOException)
                {
                }
            }
            return files;
        }

        /// <summary>
        /// The Name=Value lines of one file; names are compared without case.
        /// </summary>
        public static Dictionary<string, string> readProperties(string file)
        {
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    properties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return properties;
        }
    }
}
