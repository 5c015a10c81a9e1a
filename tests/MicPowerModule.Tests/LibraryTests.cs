using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DalleVex.Om;
using DalleVex.TEDS;
using MicPowerModuleApp;
using Xunit;

namespace MicPowerModule.Tests
{
    /// <summary>
    /// The library's jobs through ModuleList as the program joins it, and the window, each on its own copy of stubs/devices.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh copy of the
        /// devices.
        /// </summary>
        private readonly Devices _devices = new Devices();

        [Fact]
        public void SysCheckOperationsRunThroughTheModuleList()
        {
            var sysCheck = _devices.List.SysCheck;
            var ch = _devices.SysCheckInput;
            // Until InitSysCheckUserData runs, the input is not taken as a SysCheck microphone.
            Assert.False(sysCheck.VerifySysCheckMicConnected(ch));
            Assert.True(_devices.List.InitSysCheckUserData(ch, null, null, null));
            Assert.True(sysCheck.VerifySysCheckMicConnected(ch));

            // Numeric reference values are written with two decimals, so 94 reads back as "94.00".
            sysCheck.SetRefValues(ch, 94, 1000, 23.5, 1013);
            Assert.Equal("94.00", sysCheck.GetRefValue(ch, "RL"));
            // Values given as text are kept as written: "93.5" stays "93.5".
            sysCheck.SetRefValues(ch, new[] { ("RL", "93.5"), ("RT", "21.0") });
            sysCheck.SetRefValue(ch, "RP", "990");
            var values = sysCheck.ReadSysCheckValues(ch, true).ToList();
            Assert.Contains(values, v => v.Field == SysCheckField.Level && v.Value == "93.5");
            Assert.Contains(values, v => v.Field == SysCheckField.Frequency && v.Value == "1000.00");
            Assert.Contains(values, v => v.Field == SysCheckField.Pressure && v.Value == "990");

            sysCheck.EnableGen(ch, true, 500);
            Assert.Contains(" f 500 }", sysCheck.ReadUserData(ch));
            sysCheck.EnableLed(ch, 0, 0, 30);
            Assert.Contains(" b30 }", sysCheck.ReadUserData(ch));

            var env = sysCheck.ReadEnv(ch);
            Assert.Equal(new[] { 23.5, 1013, 45, 93.5 }, new[] { env.Temp, env.Pressure, env.Humidity, env.RefLevel });

            var file = _devices.ModuleFile(1);
            // The module file's environment line stands for what the microphone measured.
            // Rewriting it changes what is read back.
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "environment=.*", "environment=19.25 987 60"));
            sysCheck.StartReadEnv(ch, 250);
            env = sysCheck.ReadEnvParamsFromData(ch);
            Assert.Equal(new[] { 19.25, 987, 60 }, new[] { env.Temp, env.Pressure, env.Humidity });
            Assert.False(sysCheck.VerifySysCheckMicConnected(_devices.OtherInput));

            // Only a temperature follows "Env", so pressure and humidity come back as NaN.
            _devices.List.WriteUserData(ch, "246AE {: Pid 00003F Tc 18.1e-3 Tc2 -105.0e-6 } Env  19.25");
            Assert.Equal("19.25", sysCheck.ReadSysCheckValues(ch, false).Single(v => v.Field == SysCheckField.ActualLevel).Value.Trim());
            env = sysCheck.ReadEnvParamsFromData(ch);
            Assert.Equal(new[] { 19.25, double.NaN, double.NaN }, new[] { env.Temp, env.Pressure, env.Humidity });
        }

        [Fact]
        public void OnACommaCultureReferenceValuesAreWrittenWithDots()
        {
            var ch = _devices.SysCheckInput;
            _devices.List.InitSysCheckUserData(ch, null, null, null);
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes a decimal comma. The old culture is restored in finally so later tests
            // on this thread keep theirs.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                _devices.List.SysCheck.SetRefValues(ch, 94.5, 1000, 23.5, 1013);
                Assert.Equal("94.50", _devices.List.SysCheck.GetRefValue(ch, "RL"));
                Assert.Equal("23.50", _devices.List.SysCheck.GetRefValue(ch, "RT"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ARemovedModuleIsDroppedAndReadsAgainWhenPutBack()
        {
            var ch = _devices.OtherInput;
            Assert.Equal("Sonora Acoustics", _devices.List.ReadTeds(ch).ManufactureName);
            var file = _devices.ModuleFile(2);
            var away = _devices.TempFile("module");
            File.Move(file, away);
            Assert.Equal(string.Empty, _devices.List.ReadTeds(ch).ManufactureName);
            // Gives the removal time to be noticed before the file returns. The loop then checks
            // every half second, for up to 15 seconds, until the module reads again.
            Thread.Sleep(5000);
            File.Move(away, file);
            var deadline = DateTime.Now.AddSeconds(15);
            while (_devices.List.ReadTeds(ch).ManufactureName != "Sonora Acoustics" && DateTime.Now < deadline)
            {
                Thread.Sleep(500);
            }
            Assert.Equal("Sonora Acoustics", _devices.List.ReadTeds(ch).ManufactureName);
        }

        [Fact]
        public void UserDataAcrossPagesKeepsEveryPageChecksum()
        {
            var ch = _devices.OtherInput;
            // 44 characters, enough to spill over from one page into the next.
            var text = new string('x', 40) + " END";
            Assert.True(_devices.List.WriteUserData(ch, text));
            Assert.Equal(text, _devices.List.ReadUserData(ch));
            AssertPageChecksums(_devices.List.ReadTedsMemory(ch));
        }

        [Fact]
        public void UserDataLongerThanTheMemoryIsRefusedAndNothingIsWritten()
        {
            var ch = _devices.OtherInput;
            // 200 characters do not fit. The write must throw and leave the user data empty.
            var ex = Assert.Throws<Exception>(() => _devices.List.WriteUserData(ch, new string('x', 200)));
            Assert.Equal(TedsUtils.SysCheckUserDataExceedsMaxMemoryError, ex.Message);
            Assert.Equal(string.Empty, _devices.List.ReadUserData(ch));
        }

        [Fact]
        public void UnpagedTedsIsWrittenIntoPagesWithTheirChecksums()
        {
            var memory = _devices.List.ReadTedsMemory(_devices.SysCheckInput);
            // 128 bytes make four 32-byte pages. Dropping bytes 0, 32, 64 and 96 leaves 124, and
            // the write must put them back so the result matches the source.
            var unpaged = Enumerable.Range(0, 128).Where(i => i % 32 != 0).Select(i => memory[i]).ToArray();
            Assert.True(_devices.List.WriteStdTeds(_devices.OtherInput, unpaged));
            Assert.Equal(memory, _devices.List.ReadTedsMemory(_devices.OtherInput));
            Assert.Equal("246", _devices.List.ReadTeds(_devices.OtherInput).ModelNumber);
        }

        [Fact]
        public void WindowListsModulesAndReadsTheChosenInput()
        {
            // Points the process-wide variable at this test's folder before the window is built.
            Environment.SetEnvironmentVariable("MICPOWER_DEVICES", _devices.Folder);
            using (var form = new MainForm(new Modules()))
            {
                form.Show();
                // Lets the shown form handle its pending messages before its controls are
                // inspected.
                Application.DoEvents();
                // Controls are found by type and order. Box 0 picks the module and box 1 the
                // input. Button 0 reads, and button 1 stays disabled until a read.
                var bar = form.Controls.OfType<FlowLayoutPanel>().Single();
                var boxes = bar.Controls.OfType<ComboBox>().ToList();
                var buttons = bar.Controls.OfType<Button>().ToList();
                Assert.Equal(2, boxes[0].Items.Count);
                // The first module has four inputs. The second module, chosen below, has one.
                Assert.Equal(4, boxes[1].Items.Count);
                Assert.False(buttons[1].Enabled);
                buttons[0].PerformClick();
                var rows = form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>();
                Assert.Contains(rows, row => row.Text == "Model" && row.SubItems[1].Text == "246");
                Assert.True(buttons[1].Enabled);

                boxes[0].SelectedIndex = 1;
                Assert.Single(boxes[1].Items);
                buttons[0].PerformClick();
                Assert.Contains(rows, row => row.Text == "Model" && row.SubItems[1].Text == "4188");
            }
        }

        private static void AssertPageChecksums(byte[] memory)
        {
            for (var page = 0; page < 4; ++page)
            {
                // Every 32-byte page must sum to 0 mod 256. A page totalling 512 passes.
                Assert.Equal(0, memory.Skip(page * 32).Take(32).Sum(b => b) % 256);
            }
        }
    }
}
