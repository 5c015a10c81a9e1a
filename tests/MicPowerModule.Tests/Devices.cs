using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DalleVex.Om.PpcLib;

namespace MicPowerModule.Tests
{
    /// <summary>
    /// A fresh copy of stubs/devices, used by the built program (Run) or by a ModuleList in this process (List).
    /// </summary>
    public class Devices
    {
        /// <summary>
        /// Walks up from the build folder until it finds the one that holds MicPowerModule.sln.
        /// </summary>
        private static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        private ModuleList _list;

        public Devices()
        {
            // Each instance gets its own GUID-named folder, so tests never share or see each
            // other's module files.
            Folder = Path.Combine(Path.GetTempPath(), "micpower-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs", "devices")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
        }

        public string Folder { get; }

        /// <summary>The exit code of the last Run.</summary>
        public int ExitCode { get; private set; }

        /// <summary>The locale (LC_ALL) the program runs in; null keeps this process's.</summary>
        public string Locale { get; set; }

        /// <summary>The file of the first (1) or second (2) module of stubs/devices.</summary>
        public string ModuleFile(int module)
        {
            // Module file names carry "&0&1#" or "&0&2#". Single throws if no file, or more than
            // one, matches.
            return Directory.GetFiles(Folder).Single(file => file.Contains("&0&" + module + "#"));
        }

        /// <summary>A path for a file the program writes, outside the devices folder.</summary>
        public string TempFile(string name)
        {
            // Kept beside the folder rather than in it, so it is never listed as a module. The
            // folder-name prefix keeps instances apart.
            return Path.Combine(Path.GetTempPath(), Path.GetFileName(Folder) + "-" + name);
        }

        public ModuleList List
        {
            get
            {
                if (_list == null)
                {
                    // The variable is shared by the whole process, so it is set just before this
                    // instance's list is made. The list is then made only once.
                    Environment.SetEnvironmentVariable("MICPOWER_DEVICES", Folder);
                    _list = new ModuleList();
                }
                return _list;
            }
        }

        /// <summary>The input with the SysCheck microphone, one with none, and the one with the other maker's microphone.</summary>
        public int SysCheckInput => List.ModuleInfoList.First().ChList[0];
        public int EmptyInput => List.ModuleInfoList.First().ChList[1];
        public int OtherInput => List.ModuleInfoList.Last().ChList[0];

        public string Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MicPowerModuleApp.exe");
            // Each argument is wrapped in quotes so that paths with spaces stay one argument.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MICPOWER_DEVICES"] = Folder;
            if (Locale != null)
            {
                info.EnvironmentVariables["LC_ALL"] = Locale;
            }
            using (var process = Process.Start(info))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                ExitCode = process.ExitCode;
                // Carriage returns are dropped so expected text can use "\n" alone.
                return output.Replace("\r", string.Empty);
            }
        }

        private static string FindRoot(string dir)
        {
            return File.Exists(Path.Combine(dir, "MicPowerModule.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }
}
