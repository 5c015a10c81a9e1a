/*
 * Holds the field names that the TEDS readers write and look up, plus message texts for SysCheck
 * errors. It also finds and reads the plain-text data files kept in a Teds folder next to the
 * assembly. The TeDS class gives the family code that means no device was found.
 */
using System.IO;
using System.Linq;

namespace DalleVex.TEDS
{
    public static class TedsUtils
    {
        /// <summary>
        /// FamilyCodeFile.GetBasicTeds stores fields under these names and BasicTeds looks them up
        /// by the same names, so renaming one separates the writer from the reader.
        /// </summary>
        public const string TedsManfId = "ManufacturerID";
        public const string TedsModelNumber = "Model";
        public const string TedsVersionLetter = "VersionLetter";
        public const string TedsVersionNumber = "VersionNumber";
        public const string TedsSerialNumber = "SerialNumber";
        public const string TedsTemplateId = "TemplateID";

        public const string SysCheckCommandError = "The SysCheck command could not be carried out on the TEDS microphone.";
        public const string SysCheckMicNotFound = "No SysCheck microphone was found on this input.";
        public const string SysCheckUserDataExceedsMaxMemoryError = "The user data does not fit in the TEDS memory.";
        /// <summary>
        /// {0} is a composite-format placeholder for the missing value's name.
        /// </summary>
        public const string SysCheckMissingValueError = "The SysCheck microphone's user data has no value for {0}.";

        // A data file in the Teds folder beside this library.
        internal static string DataFilePath(string fileName)
        {
            // The path is resolved from the assembly's location, not the working directory.
            return Path.Combine(Path.GetDirectoryName(typeof(TedsUtils).Assembly.Location), "Teds", fileName);
        }

        // The trimmed lines of a data file, without comments (from '#') and blank lines.
        internal static string[] ReadDataFile(string path)
        {
            // For example, "Pages = 4  # four pages" becomes "Pages = 4", so a data value can
            // never contain '#'.
            return File.ReadAllLines(path).Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0).ToArray();
        }
    }

    // ReSharper disable once InconsistentNaming
    public static class TeDS
    {
        /// <summary>
        /// A scan reporting this family means no device was found; ModuleList.RunTeds treats it as
        /// a failure.
        /// </summary>
        public const int TEDS_FAMILY_NONE = 0;
    }
}
