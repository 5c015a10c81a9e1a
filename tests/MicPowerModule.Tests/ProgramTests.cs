/*
 * Tests the command-line tool end to end through Devices: each test passes arguments to Run and
 * checks the exact printed text, a written file or ExitCode. Order within a test matters, because
 * later runs read back what earlier runs wrote, and the SysCheck tests run initsys on input 1
 * first.
 */
using System.IO;
using Xunit;

namespace MicPowerModule.Tests
{
    /// <summary>
    /// The command-line jobs, each run as a user runs them, on its own copy of stubs/devices.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a fresh class instance per test, so each test gets its own Devices and
        /// nothing written by one test is seen by another.
        /// </summary>
        private readonly Devices _devices = new Devices();

        [Fact]
        public void ListShowsModulesBySerialAndTheMicrophoneOnEachInput()
        {
            // Plain list prints one line per module with its serial, type and input numbers; -t
            // adds a line per input, and an input without a microphone shows NA.
            Assert.Equal("SN:1A0F3, Type 12BB Inputs:[1,2,3,4]\nSN:2B7C1, Type 12BA Inputs:[5]\n", _devices.Run("list"));
            var list = _devices.Run("list", "-t");
            Assert.Contains("Input 1: DalleVex, Model:246, SN:100246\nInput 2: NA\n", list);
            Assert.Contains("Input 5: Sonora Acoustics, Model:4188, SN:51234\n", list);
        }

        [Fact]
        public void TedsPrintsTheFieldsAndSavesThemAsCsv()
        {
            // TempFile supplies a writable path, so the -o CSV can be read back with
            // File.ReadAllText.
            var csv = _devices.TempFile("t.csv");
            var teds = _devices.Run("teds", "-i", "1", "-o", csv);
            Assert.Contains("Model: 246\n", teds);
            Assert.Contains("VersionLetter: A\n", teds);
            Assert.Contains("Sensitivity: ", teds);
            Assert.Contains("Model,246", File.ReadAllText(csv));
        }

        [Fact]
        public void VarListsFindsByPrefixAndSaysWhatIsMissing()
        {
            Assert.Contains("SerialNumber\n", _devices.Run("var", "-i", "1", "-l"));
            // -v with the full variable name prints exactly one "name = value" line.
            Assert.Equal("Model = 246\n", _devices.Run("var", "-i", "1", "-v", "Model"));
            Assert.Equal("No variable called Xyz found\n", _devices.Run("var", "-i", "1", "-v", "Xyz"));
            // Input 2 has no microphone, so -l reports that no variables were found rather than
            // printing an empty list.
            Assert.Equal("No variables found\n", _devices.Run("var", "-i", "2", "-l"));
        }

        [Fact]
        public void InitSysThenUserValReadsTheTemperatureCoefficient()
        {
            // A successful initsys prints nothing.
            Assert.Equal(string.Empty, _devices.Run("initsys", "-i", "1"));
            // Trim removes the trailing newline before comparing the value.
            Assert.Equal("18.1e-3", _devices.Run("userval", "-i", "1", "-n", "Tc").Trim());
        }

        [Fact]
        public void ReferenceValuesAreWrittenAndReadBackInLaterRuns()
        {
            _devices.Run("initsys", "-i", "1");
            _devices.Run("RL", "-i", "1", "94");
            _devices.Run("RT", "-i", "1", "23.1");
            _devices.Run("RP", "-i", "1", "1013");
            _devices.Run("RF", "-i", "1", "1000");
            // RL reads back with two decimals ("94" becomes "94.00"), while RT, RP and RF echo the
            // digits as written.
            Assert.Equal("94.00\n", _devices.Run("RL", "-i", "1"));
            Assert.Equal("23.1\n", _devices.Run("RT", "-i", "1"));
            Assert.Equal("1013\n", _devices.Run("RP", "-i", "1"));
            Assert.Equal("1000\n", _devices.Run("RF", "-i", "1"));
        }

        [Fact]
        public void OnACommaCultureReferenceValuesAreWrittenAndEnvironmentValuesReadWithDots()
        {
            // Under a culture whose decimal separator is a comma, RL and RT still read back with
            // dots, but readenv prints its temperature with the culture's comma.
            _devices.Locale = "de_DE.UTF-8";
            _devices.Run("initsys", "-i", "1");
            _devices.Run("RL", "-i", "1", "94.5");
            _devices.Run("RT", "-i", "1", "23.1");
            Assert.Equal("94.50\n", _devices.Run("RL", "-i", "1"));
            Assert.Equal("23.1\n", _devices.Run("RT", "-i", "1"));
            Assert.StartsWith("Temperature: 23,50 degrees Celsius\n", _devices.Run("readenv", "-i", "1"));
        }

        [Fact]
        public void ReadEnvPrintsWhatTheMicrophoneMeasured()
        {
            _devices.Run("initsys", "-i", "1");
            Assert.Equal("Temperature: 23.50 degrees Celsius\nPressure: 1013 mbar\nHumidity: 45 %\n", _devices.Run("readenv", "-i", "1"));
        }

        [Fact]
        public void SineGeneratorAndLedCommandsLandInTheUserData()
        {
            _devices.Run("initsys", "-i", "1");
            // The generator frequency is kept in the microphone's user data as " f 250 ", and
            // setting -f 0 removes it again.
            _devices.Run("sinegen", "-i", "1", "-f", "250");
            Assert.Contains(" f 250 ", _devices.Run("userdata", "-i", "1"));
            _devices.Run("sinegen", "-i", "1", "-f", "0");
            _devices.Run("led", "-i", "1", "-r", "10", "-g", "5");
            var userData = _devices.Run("userdata", "-i", "1");
            // LED levels are stored in the same user data as " r10 g5 ".
            Assert.Contains(" r10 g5 ", userData);
            Assert.DoesNotContain(" f 250", userData);
        }

        [Fact]
        public void UserDataIsWrittenReadAndCleared()
        {
            Assert.Equal("text\n", _devices.Run("userdata", "-i", "5", "-d", "text"));
            Assert.Equal("text\n", _devices.Run("userdata", "-i", "5"));
            // -c empties the user data, so a later read prints only a newline.
            _devices.Run("userdata", "-i", "5", "-c");
            Assert.Equal("\n", _devices.Run("userdata", "-i", "5"));
        }

        [Fact]
        public void DumpedTedsLoadsIntoAnotherMicrophone()
        {
            var tds = _devices.TempFile("a.tds");
            _devices.Run("dumpteds", "-i", "1", "-f", tds);
            _devices.Run("loadteds", "-i", "5", "-f", tds);
            // Identical teds output from both inputs shows that the dumped file carries the whole
            // TEDS content.
            Assert.Equal(_devices.Run("teds", "-i", "1"), _devices.Run("teds", "-i", "5"));

            Assert.Equal("Error: Please provide the full path to an existing .TDS file.\n", _devices.Run("loadteds", "-i", "5", "-f", tds + ".missing"));
            // Input 2 has no microphone, so there is no memory to dump.
            Assert.Equal("Error: No TEDS memory could be read from this input.\n", _devices.Run("dumpteds", "-i", "2", "-f", tds));
        }

        [Fact]
        public void SysCheckCommandsRefuseAnotherMakersMicrophoneAndBadFrequencies()
        {
            // Input 5 holds the other maker's microphone, so SysCheck commands fail there with an
            // "Error: " message and a nonzero ExitCode.
            Assert.StartsWith("Error: ", _devices.Run("RL", "-i", "5"));
            Assert.NotEqual(0, _devices.ExitCode);
            Assert.StartsWith("Error: ", _devices.Run("initsys", "-i", "5"));
            Assert.Equal("Error: Please provide a frequency argument of 0, 250, 500, or 1000.\n", _devices.Run("sinegen", "-i", "1", "-f", "300"));
        }
    }
}
