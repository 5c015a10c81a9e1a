/*
 * Provides a command-line tool for microphone power modules and their TEDS data; one hidden verb
 * opens a Windows Forms window instead. Main hands the arguments to the CommandLine parser, which
 * fills in whichever of the sixteen nested option classes matches the verb, and WithParsed passes
 * that object to Run. Run checks the object's type, builds a new Modules instance and makes one
 * call on it, writing any result to the console. Failures inside Run set Environment.ExitCode to
 * -1 and Main returns that code. TEDS bytes are read from and written to text files as one "&H"
 * plus hex value per line.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using MicPowerModuleApp.Properties;

using CommandLine;

using DalleVex.TEDS;

using DalleVex.Om.Acquisitions;

#endregion

namespace MicPowerModuleApp
{
    /// <summary>
    /// Holds the entry point, the verb dispatcher and the option classes the parser fills in; the
    /// option classes keep no state beyond what one parse supplies.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // This only catches exceptions that escape the parser itself, because Run handles its
            // own.
            try
            {
                // The first argument chooses the verb by each class's Verb name, and the rest are
                // bound to that class's Option and Value properties. Run is called only after a
                // successful parse. On failure nothing here changes the exit code.
                Parser.Default.ParseArguments(
                    args,
                    typeof(GuiOptions),
                    typeof(ListOptions),
                    typeof(ReadOptions),
                    typeof(VariableOptions),
                    typeof(SysCheckReadEnvironment),
                    typeof(SysCheckGenOptions),
                    typeof(SysCheckLed),
                    typeof(SysCheckLevel),
                    typeof(SysCheckTemperature),
                    typeof(SysCheckPressure),
                    typeof(SysCheckFrequency),
                    typeof(LoadTeds),
                    typeof(DumpTeds),
                    typeof(UserData),
                    typeof(InitSysCheck),
                    typeof(UserVal))
                  .WithParsed(Run);
            }
            catch (Exception exception)
            {
                // Resources.Error is used as a composite format string with the message as
                // argument {0}.
                Console.WriteLine(Resources.Error, exception.Message);
                // The process exits with -1 whether the failure came from parsing or, through
                // ExitCode, from Run.
                return -1;
            }

            // Run reports failure by setting Environment.ExitCode, not by throwing, so reading it
            // here carries that -1 out of the process. It is otherwise 0 unless something sets it.
            return Environment.ExitCode;
        }

        /// <summary>
        /// Gets the parsed options object; exactly one type-pattern branch runs, and a type
        /// matching none of them does nothing.
        /// </summary>
        static void Run(object obj)
        {
            try
            {
                // either launch the GUI...
                if (obj is GuiOptions guiOptions)
                {
                    // Application.Run blocks until the main form closes, so the process exits only
                    // after the window is closed.
                    guiOptions.RunForm();
                }

                // or do a console function
                else if (obj is ListOptions listOptions)
                {
                    var mod = new Modules();
                    // for each module
                    foreach (var module in mod.ModuleUiList)
                    {
                        // With -t, each module prints its full ToString text and then, for every
                        // input, the TEDS just read from it. Without -t only its Description line
                        // is printed.
                        if (listOptions.ConnectedTeds)
                        {
                            // print module description
                            Console.WriteLine(module);
                            // find the teds for the module
                            foreach (var inputNumber in module.InputList)
                            {
                                // read it
                                module.ReadTeds(inputNumber);
                                // get the manufacturer/model
                                var mic = module.Teds != null && !string.IsNullOrEmpty(module.Teds.ManufactureName)
                                    ? module.Teds.ManufactureName + ", Model:" + module.Teds.ModelNumber + ", SN:" + module.Teds.SerialNumber
                                    : Resources.None;
                                // print input number and teds info
                                Console.WriteLine(Resources.InputNumberAndTedsFormat, inputNumber, mic);
                            }

                            // The blank line separates one module's block of inputs from the next.
                            Console.WriteLine();
                        }
                        else
                        {
                            Console.WriteLine(module.Description);
                        }
                    }
                }

                else if (obj is ReadOptions readOptions)
                {
                    // The table prints in two passes: the first finds the longest name, and the
                    // second right-aligns every name to that width.
                    var mod = new Modules();
                    var teds = mod.GetTeds(readOptions.InputNumber);
                    var pad = 0;
                    // get the longest description
                    foreach (var kv in teds.KeyValues)
                    {
                        // For example, names of 5 and 12 characters give pad = 12, so the
                        // 5-character name is preceded by 7 spaces and the colons line up.
                        pad = Math.Max(pad, kv.Name.Length);
                    }

                    // write out the teds table
                    foreach (var kv in teds.KeyValues)
                    {
                        for (var i = 0; i < pad - kv.Name.Length; i++)
                        {
                            Console.Write(" ");
                        }

                        Console.Write(kv.Name);
                        Console.Write(": ");
                        Console.WriteLine(kv.Value);
                    }

                    // The file is written only when -o was given, and only after the table has
                    // been printed.
                    if (!string.IsNullOrEmpty(readOptions.FileName))
                    {
                        teds.Save(readOptions.FileName, true);
                    }
                }

                else if (obj is VariableOptions variableOptions)
                {
                    var mod = new Modules();
                    var teds = mod.GetTeds(variableOptions.InputNumber);

                    // write all variable names
                    if (variableOptions.ListVariables)
                    {
                        // A null list is reported as "no variables", but an empty list prints
                        // nothing.
                        if (teds.KeyValues == null)
                        {
                            Console.WriteLine(Resources.NoVariablesFound);
                        }
                        else
                        {
                            foreach (var kv in teds.KeyValues)
                            {
                                Console.WriteLine(kv.Name);
                            }
                        }
                    }
                    // or look for a matching collection of key/value pairs
                    else
                    {
                        // With neither -l nor -v this verb prints nothing.
                        if (!string.IsNullOrEmpty(variableOptions.Variable))
                        {
                            // The match is a case-sensitive, culture-sensitive prefix test, so a
                            // short prefix returns every name that begins with it. The ?. gives
                            // null when KeyValues is null.
                            var listOfKV = teds.KeyValues?.FindAll(k => k.Name.StartsWith(variableOptions.Variable));

                            // Null (no list) and empty (no match) both lead to the same not-found
                            // message.
                            if (listOfKV == null || listOfKV.Count == 0)
                            {
                                Console.WriteLine(Resources.NoVariableFound, variableOptions.Variable);
                            }
                            else
                            {
                                foreach (var kv in listOfKV)
                                {
                                    Console.WriteLine(Resources.NameAndValue, kv.Name, kv.Value);
                                }
                            }
                        }
                    }
                }

                else if (obj is SysCheckReadEnvironment sysCheckReadEnvironment)
                {
                    var mod = new Modules();
                    var values = mod.SysCheckReadEnv(sysCheckReadEnvironment.InputNumber);

                    // Temperature shows two decimals. Pressure and humidity are cast to int, which
                    // truncates rather than rounds, e.g. 1013.8 prints as 1013.
                    Console.WriteLine(Resources.SysCheckEnvFormat, values.Temp.ToString("F2"), (int)values.Pressure, (int)values.Humidity);
                }

                else if (obj is LoadTeds loadTeds)
                {
                    // File.Exists returns false for a null or empty path, so omitting -f also
                    // leads to the TedsFileNotFound exception, which Run's handler catches.
                    if (File.Exists(loadTeds.FileName))
                    {
                        List<byte> bytesOfTeds;
                        using (var fs = new FileStream(loadTeds.FileName, FileMode.Open))
                        {
                            using (var sr = new StreamReader(fs))
                            {
                                // Lines that don't start with "&H" are skipped, which includes the
                                // three blank lines DumpTeds writes at the top.
                                bytesOfTeds = new List<byte>();

                                // Get whole file and save all &H values
                                while (!sr.EndOfStream)
                                {
                                    var line = sr.ReadLine();
                                    if (!string.IsNullOrEmpty(line) && line.StartsWith("&H"))
                                    {
                                        // The text after "&H" is parsed as hex, e.g. "&H0A" gives
                                        // 10. A non-hex value or one above FF throws, which aborts
                                        // the load before anything is written.
                                        bytesOfTeds.Add(byte.Parse(line.Substring(2), NumberStyles.HexNumber));
                                    }
                                }

                                var mod = new Modules();
                                // The write happens only after the whole file has been parsed, so
                                // the module receives either all the parsed bytes or nothing.
                                mod.WriteStdTeds(loadTeds.InputNumber, bytesOfTeds.ToArray());
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(Resources.TedsFileNotFound);
                    }
                }

                else if (obj is DumpTeds dumpTeds)
                {
                    var mod = new Modules();
                    // A null result is turned into an exception, and no file is created in that
                    // case.
                    var arrByte = mod.ReadTedsMemory(dumpTeds.InputNumber);
                    if (arrByte != null)
                    {
                        // FileMode.Create overwrites an existing file. A missing -f leaves
                        // FileName null, which makes the FileStream constructor throw.
                        using (var fs = new FileStream(dumpTeds.FileName, FileMode.Create))
                        {
                            using (var sw = new StreamWriter(fs))
                            {
                                sw.WriteLine();
                                sw.WriteLine();
                                sw.WriteLine();
                                foreach (var b in arrByte)
                                {
                                    // X2 gives two uppercase hex digits per byte, e.g. 10 becomes
                                    // "&H0A", which is the same format LoadTeds parses back.
                                    sw.WriteLine("&H" + b.ToString("X2"));
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(Resources.TedsMemoryNotRead);
                    }
                }

                else if (obj is UserData userData)
                {
                    var mod = new Modules();
                    // -c takes precedence over -d. Clearing writes an empty string and prints
                    // nothing afterwards.
                    if (userData.Clear)
                    {
                        mod.WriteUserData(userData.InputNumber, string.Empty);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(userData.Data))
                        {
                            // The read-back happens only when the write reports success; a failed
                            // write prints nothing.
                            if (mod.WriteUserData(userData.InputNumber, userData.Data))
                            {
                                // Need to wait about 2 seconds
                                Thread.Sleep(2000);

                                // Read the data back
                                Console.WriteLine(mod.ReadUserData(userData.InputNumber));
                            }
                        }
                        else
                        {
                            // Without -c or -d the verb only reads and prints the stored user
                            // data.
                            Console.WriteLine(mod.ReadUserData(userData.InputNumber));
                        }
                    }
                }

                else if (obj is InitSysCheck initSysCheck)
                {
                    var mod = new Modules();

                    // Any of PID, TC and TC2 is null when its option is omitted; it is passed on
                    // unchanged.
                    if (!mod.InitSysCheckUserData(initSysCheck.InputNumber, initSysCheck.PID, initSysCheck.TC, initSysCheck.TC2))
                    {
                        Console.WriteLine(Resources.SysCheckInitError);
                    }
                }

                else if (obj is UserVal userVal)
                {
                    var mod = new Modules();
                    // Name is null when -n is omitted and is passed through unchanged.
                    Console.WriteLine(mod.SysCheckGetRefValue(userVal.InputNumber, userVal.Name));
                }

                else if (obj is SysCheckGenOptions genOptions)
                {
                    var mod = new Modules();

                    // Only 0, 250, 500 and 1000 are accepted, e.g. -f 750 throws here. Omitting -f
                    // leaves Freq at 0, which passes and turns the generator off through On.
                    if(!new []{0, 250, 500, 1000}.Contains(genOptions.Freq))
                    {
                        throw new Exception(Resources.SysCheckFreqencyError);
                    }

                    mod.SysCheckEnableGen(genOptions.InputNumber, genOptions.On, genOptions.Freq);
                }

                else if (obj is SysCheckLed led)
                {
                    var mod = new Modules();
                    // The three durations are passed as given, and an omitted color stays 0.
                    mod.SysCheckEnableLed(led.InputNumber, led.Red, led.Green, led.Blue);
                }

                else if (obj is SysCheckLevel level)
                {
                    var mod = new Modules();

                    if (level.Level.HasValue)
                    {
                        // The invariant culture keeps '.' as the decimal separator on any locale,
                        // and F2 gives two decimals, e.g. 94 is sent as "94.00". With no
                        // positional value the current value is read instead.
                        mod.SysCheckSetRefValue(level.InputNumber, "RL", level.Level.Value.ToString("F2", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Console.WriteLine(mod.SysCheckGetRefValue(level.InputNumber, "RL"));
                    }
                }

                else if (obj is SysCheckTemperature temperature)
                {
                    var mod = new Modules();

                    if (temperature.Temp.HasValue)
                    {
                        // F1 sends one decimal in invariant format, e.g. 23.14 becomes "23.1".
                        mod.SysCheckSetRefValue(temperature.InputNumber, "RT", temperature.Temp.Value.ToString("F1", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Console.WriteLine(mod.SysCheckGetRefValue(temperature.InputNumber, "RT"));
                    }
                }

                else if (obj is SysCheckPressure pressure)
                {
                    var mod = new Modules();

                    if (pressure.Pressure.HasValue)
                    {
                        // The integer is sent as plain decimal digits, e.g. 1013 becomes "1013".
                        mod.SysCheckSetRefValue(pressure.InputNumber, "RP", pressure.Pressure.Value.ToString());
                    }
                    else
                    {
                        Console.WriteLine(mod.SysCheckGetRefValue(pressure.InputNumber, "RP"));
                    }
                }

                else if (obj is SysCheckFrequency frequency)
                {
                    var mod = new Modules();

                    if (frequency.Frequency.HasValue)
                    {
                        // Same set-or-get pattern as pressure, with the integer sent as plain
                        // digits under the key "RF".
                        mod.SysCheckSetRefValue(frequency.InputNumber, "RF", frequency.Frequency.Value.ToString());
                    }
                    else
                    {
                        Console.WriteLine(mod.SysCheckGetRefValue(frequency.InputNumber, "RF"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from any branch ends up here; the message is printed, and the
                // exit code then makes Main return -1.
                Console.WriteLine(Resources.Error, ex.Message);
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Holds 600, the same upper limit the led verb's help text gives for each duration.
        /// </summary>
        private const int MaxLedDuration = 600;

        /// <summary>
        /// Hidden keeps the verb out of the help listing. The false argument marks it as not the
        /// default verb, so running with no arguments does not open the window.
        /// </summary>
        [Verb("gui", false, Hidden = true)]
        public class GuiOptions
        {
            /// <summary>
            /// SetCompatibleTextRenderingDefault must be called before any window is created, so
            /// the order of these three calls matters.
            /// </summary>
            public void RunForm()
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(new Modules()));
            }
        }

        [Verb("list", HelpText = "List connected Mic Power Modules")]
        public class ListOptions
        {
            /// <summary>
            /// When set, every input of every module is queried, not just the module descriptions.
            /// </summary>
            [Option('t', "ConnectedTeds", HelpText = "List all connected TEDS")]
            public bool ConnectedTeds { get; set; }
        }

        /// <summary>
        /// Every verb except gui and list implements this, so each of them carries a module input
        /// number.
        /// </summary>
        public interface IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            int InputNumber { get; set; }
        }

        [Verb("teds", HelpText = "Read Teds")]
        public class ReadOptions : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Optional; without it the TEDS table is only printed.
            /// </summary>
            [Option('o', HelpText = "file name for csv")]
            public string FileName { get; set; }
        }

        [Verb("var", HelpText = "Read Teds Field")]
        public class VariableOptions : IReadTeds
        {
            /// <summary>
            /// When both -l and -v are given, Run lists the names and ignores -v.
            /// </summary>
            [Option('l', SetName = "List", HelpText = "List all available variable names")]
            public bool ListVariables { get; set; }

            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            [Option('v', HelpText = "Variable name to read")]
            public string Variable { get; set; }
        }

        [Verb("readenv", HelpText = "Reads environmental conditions by putting a SysCheck microphone into the proper state and running a known procedure. Usage: \"readenv -i[1-99]\"")]
        public class SysCheckReadEnvironment : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }
        }

        [Verb("sinegen", HelpText = "Enables or disables the sine generator in a SysCheck microphone at 250, 500, or 1000 Hz. Usage: \"sinegen -i[1-99] -f[250/500/1000]\"")]
        public class SysCheckGenOptions : IReadTeds
        {
            /// <summary>
            /// Defaults to 0 when omitted; Run accepts only 0, 250, 500 or 1000.
            /// </summary>
            [Option('f', "Freq", HelpText = "Turn sine generator on at one of the frequencies [250/500/1000]")]
            public int Freq { get; set; }

            /// <summary>
            /// Derived from Freq, so any accepted nonzero frequency means on and 0 means off.
            /// </summary>
            public bool On => Freq > 0;

            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }
        }

        [Verb("led", HelpText = "Enable a SysCheck microphone LED indicator for a specified duration. Usage: \"led -i[1-99] [-r[0-600]] [-g[0-600]] [-b[0-600]]\"")]
        public class SysCheckLed : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            [Option('r', HelpText = "Turn on Red LED for [1-600] seconds")]
            public int Red { get; set; }

            [Option('g', HelpText = "Turn on Green LED for [1-600] seconds")]
            public int Green { get; set; }

            [Option('b', HelpText = "Turn on Blue LED for [1-600] seconds")]
            public int Blue { get; set; }
        }

        [Verb("RL", HelpText = "Gets or sets SysCheck mic reference level in Volts. Usage: \"RL -i[1-99] 94\" to set the level. \"RL -i[1-99]\" to get the level.")]
        public class SysCheckLevel : IReadTeds
        {
            public int InputNumber { get; set; }

            /// <summary>
            /// Filled from the first positional argument. It stays null when none is given, which
            /// Run treats as a read rather than a set.
            /// </summary>
            [Value(0, Required = false)]
            public double? Level { get; set; }
        }

        [Verb("RT", HelpText = "Gets or sets SysCheck mic reference temperature in degrees Celsius. Usage: \"RT -i[1-99] 23.1\" to set the temperature. \"RT -i[1-99]\" to get the temperature.")]
        public class SysCheckTemperature : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            [Value(0, Required = false)]
            public double? Temp { get; set; }
        }

        [Verb("RP", HelpText = "Gets or sets SysCheck mic reference pressure in millibars. Usage: \"RP -i[1-99] 1013\" to set the pressure. \"RP -i[1-99]\" to get the pressure.")]
        public class SysCheckPressure : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Being an int, a value with a fraction such as "1013.5" fails parsing instead of
            /// being rounded.
            /// </summary>
            [Value(0, Required = false)]
            public int? Pressure { get; set; }
        }

        [Verb("RF", HelpText = "Gets or sets SysCheck mic reference frequency in Hertz. Usage: \"RF -i[1-99] 250\" to set the frequency. \"RF -i[1-99]\" to get the frequency.")]
        public class SysCheckFrequency : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Null when no positional value is given, which makes Run read the stored frequency.
            /// </summary>
            [Value(0, Required = false)]
            public int? Frequency { get; set; }
        }

        [Verb("loadteds", HelpText = "Load TEDS info from a file", Hidden = true)]
        public class LoadTeds : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Expected to hold "&amp;H"-prefixed hex lines such as those dumpteds writes.
            /// </summary>
            [Option('f', HelpText = "Specifies the full path to a .TDS file")]
            public string FileName { get; set; }
        }

        [Verb("dumpteds", HelpText = "Write memory contents of TEDS mic to a .TDS file", Hidden = true)]
        public class DumpTeds : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            [Option('f', HelpText = "Specifies the full path to a .TDS file")]
            public string FileName { get; set; }
        }

        [Verb("userdata", HelpText = "Show contents of the user data in the TEDS microphone if it is a string.", Hidden = true)]
        public class UserData : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Checked before Data, so -c with -d clears the user data and ignores -d.
            /// </summary>
            [Option('c', "Clear", HelpText = "Clears any user data and resets it to a blank string.")]
            public bool Clear { get; set; }

            /// <summary>
            /// When it is given, Run writes it and then reads it back to confirm.
            /// </summary>
            [Option('d', "Data", HelpText = "Defines contents of the user data as a string.")]
            public string Data { get; set; }
        }

        [Verb("initsys", HelpText = "Initialize the user data for SysCheck", Hidden = true)]
        public class InitSysCheck : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// The value goes to the SysCheck initialization call along with TC and TC2; none of
            /// the three is required.
            /// </summary>
            [Option('p', "PID", HelpText = "Defines PID")]
            public string PID { get; set; }

            [Option("TC", HelpText = "Defines TC")]
            public string TC { get; set; }

            [Option("TC2", HelpText = "Defines TC2")]
            public string TC2 { get; set; }
        }

        [Verb("userval", HelpText = "Reads a specific field value from user data", Hidden = true)]
        public class UserVal : IReadTeds
        {
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// No help text or Required flag is set, so omitting it leaves Name null.
            /// </summary>
            [Option('n', "Name")]
            public string Name { get; set; }
        }
    }
}
